/*
 * Computes and checks keyed hash tags over a 4-byte sequence number followed by a range of data.
 * Each subclass picks one HMAC algorithm and gives its name, tag length and encrypt-then-MAC flag.
 * The base constructor asks the subclass for the algorithm, Init installs the key, and ComputeHash
 * or Verify then feed the sequence number and data through that one instance. The algorithm and
 * the sequence-number buffer are shared state, so calls on one instance must not overlap.
 */
using System;
using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2
{
	public abstract class IChMAC : System.IDisposable
	{
		public int HashSize
		{
			get;
			protected set;
		}

		public int KeySize
		{
			get;
			protected set;
		}

		public bool IsETM
		{
			get;
			protected set;
		}

		public bool IsReady
		{
			get;
			protected set;
		}

		protected string m_strName = string.Empty;
		protected byte[] m_ARR_btSeqNum = new byte[4];
		protected KeyedHashAlgorithm m_HMAC;


		/// <summary>
		/// An iKeySize at or below zero, including the default -1, makes KeySize equal HashSize;
		/// for example, hmac-sha1 passes 20 and gets a KeySize of 20. CreateKeyedHashAlgorithm runs
		/// here, before the subclass constructor body.
		/// </summary>
		protected IChMAC(string strName, bool bIsETM, int iHashSize, int iKeySize = -1)
		{
			//초기화
			m_HMAC = CreateKeyedHashAlgorithm();

			HashSize = iHashSize;
			KeySize = (iKeySize > 0) ? iKeySize : iHashSize; // 키가 없는 경우 iHashSize를 사용합니다.
			IsETM = bIsETM;
			IsReady = false;
			m_strName = strName;
			m_ARR_btSeqNum = new byte[4];
		}

		protected abstract KeyedHashAlgorithm CreateKeyedHashAlgorithm();


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool bDisposing)
		{
			if (bDisposing)
			{
				m_HMAC.Dispose();
			}
		}


		public string GetName()
		{
			return m_strName;
		}


		/// <summary>
		/// Call this before ComputeHash or Verify; IsReady stays false until it sets the key.
		/// </summary>
		public virtual void Init(byte[] ARR_btKey)
		{
			m_HMAC.Key = ARR_btKey;
			IsReady = true;
		}

		/// <summary>
		/// Writes the sequence number big-endian, so 0x01020304 becomes bytes 01 02 03 04. Those
		/// four bytes go into the hash with no output copy, which makes them the prefix of the
		/// digest that the next TransformFinalBlock completes.
		/// </summary>
		protected void InitTransformBlock(uint uValue)
		{
			m_ARR_btSeqNum[0] = (byte)(uValue >> 24);
			m_ARR_btSeqNum[1] = (byte)(uValue >> 16);
			m_ARR_btSeqNum[2] = (byte)(uValue >> 08);
			m_ARR_btSeqNum[3] = (byte)(uValue);
			m_HMAC.TransformBlock(m_ARR_btSeqNum, 0, m_ARR_btSeqNum.Length, null, 0);
		}

		/// <summary>
		/// Copies HashSize bytes of the digest over the sequence number and then the data into
		/// ARR_btDestHash at iHashOffset. Ending with TransformFinalBlock completes that digest, so
		/// the next call starts a fresh one.
		/// </summary>
		public virtual void ComputeHash(byte[] ARR_btDestHash, int iHashOffset,
										uint uSeqNum, byte[] ARR_btData, int iDataOffset, int iDataSize)
		{
			//초기 뭉치 Hash 계산
			InitTransformBlock(uSeqNum);

			//최종 Hash 계산
			m_HMAC.TransformFinalBlock(ARR_btData, iDataOffset, iDataSize); System.Buffer.BlockCopy(m_HMAC.Hash, 0, ARR_btDestHash, iHashOffset, HashSize);
		}

		public virtual bool Verify(byte[] ARR_btTargetHash, int iHashOffset,
									uint uSeqNum, byte[] ARR_btData, int iDataOffset, int iDataSize)
		{
			// A tag that would run past the end of the buffer fails verification without hashing,
			// instead of throwing.
			if (iHashOffset + HashSize > ARR_btTargetHash.Length)
			{
				return false;
			}

			//초기 뭉치 Hash 계산
			InitTransformBlock(uSeqNum);

			//최종 Hash 계산
			m_HMAC.TransformFinalBlock(ARR_btData, iDataOffset, iDataSize);
			// Compares the HashSize bytes at iHashOffset with the whole computed digest;
			// SequenceEqual on spans also requires equal lengths.
			return System.MemoryExtensions.SequenceEqual((ReadOnlySpan<byte>)ARR_btTargetHash.AsSpan(iHashOffset, HashSize), (ReadOnlySpan<byte>)m_HMAC.Hash);
		}
	}

	// HMAC MD5
	public class IChMAC_md5 : IChMAC
	{
		public const string Name = "hmac-md5";

		public IChMAC_md5(): base(Name, false, 16)
		{
		}

		protected override KeyedHashAlgorithm CreateKeyedHashAlgorithm()
		{
			//KeyedHashAlgorithm구현
			return new HMACMD5();
		}
	}

	// HMAC SHA1
	public class IChMAC_sha1 : IChMAC
	{
		public const string Name = "hmac-sha1";

		public IChMAC_sha1(): base(Name, false, 20)
		{
		}

		protected override KeyedHashAlgorithm CreateKeyedHashAlgorithm()
		{
			//KeyedHashAlgorithm구현
			return new HMACSHA1();
		}
	}

	// HMAC SHA2 256
	public class IChMAC_sha2_256 : IChMAC
	{
		public const string Name = "hmac-sha2-256";

		public IChMAC_sha2_256(): base(Name, false, 32)
		{
		}

		protected override KeyedHashAlgorithm CreateKeyedHashAlgorithm()
		{
			//KeyedHashAlgorithm구현
			return new HMACSHA256();
		}
	}

	// HMAC SHA2 512
	public class IChMAC_sha2_512 : IChMAC
	{
		public const string Name = "hmac-sha2-512";

		public IChMAC_sha2_512(): base(Name, false, 64)
		{
		}

		protected override KeyedHashAlgorithm CreateKeyedHashAlgorithm()
		{
			//KeyedHashAlgorithm구현
			return new HMACSHA512();
		}
	}

	// HMAC MD5 Encrypt-then-MAC
	public class IChMAC_md5_etm :IChMAC
	{
		public const string Name = "hmac-md5-etm@openssh.com";

		public IChMAC_md5_etm(): base(Name, true, 16)
		{
		}

		protected override KeyedHashAlgorithm CreateKeyedHashAlgorithm()
		{
			//KeyedHashAlgorithm구현
			return new HMACMD5();
		}
	}

	// HMAC SHA1 Encrypt-then-MAC
	public class IChMAC_sha1_etm:IChMAC
	{
		public const string Name = "hmac-sha1-etm@openssh.com";

		public IChMAC_sha1_etm():base(Name, true, 20)
		{
		}

		protected override KeyedHashAlgorithm CreateKeyedHashAlgorithm()
		{
			//KeyedHashAlgorithm구현
			return new HMACSHA1();
		}
	}

	// HMAC SHA2 256 Encrypt-then-MAC
	public class IChMAC_sha2_256_etm:IChMAC
	{
		public const string Name = "hmac-sha2-256-etm@openssh.com";


		public IChMAC_sha2_256_etm():base(Name, true, 32)
		{
		}

		protected override KeyedHashAlgorithm CreateKeyedHashAlgorithm()
		{
			//KeyedHashAlgorithm구현
			return new HMACSHA256();
		}
	}

	// HMAC SHA2 512 Encrypt-then-MAC
	public class IChMAC_sha2_512_etm:IChMAC
	{
		public const string Name = "hmac-sha2-512-etm@openssh.com";

		public IChMAC_sha2_512_etm():base(Name, true, 64)
		{
		}

		protected override KeyedHashAlgorithm CreateKeyedHashAlgorithm()
		{
			//KeyedHashAlgorithm구현
			return new HMACSHA512();
		}
	}
}
