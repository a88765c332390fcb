/*
 * Holds one SSH binary packet in a growable byte buffer, and both builds outgoing packets and
 * parses received ones. Building runs WriteStart, then append_* calls, then one WriteEnd overload.
 * WriteStart locks the shared protocol settings and reserves the 4-byte length and 1-byte
 * padding-length header. WriteEnd compresses, pads, fills that header, encrypts or MACs with the
 * LOCAL settings, bumps the local sequence number and releases the lock. Reading needs m_iSize
 * already set: ReadStart positions the cursor and trims padding off the read bound, and the read_*
 * methods then return zero or empty values instead of throwing when data runs out. Static
 * overloads apply the same encodings to caller-supplied arrays.
 */
using System;
using System.Threading;

namespace ValvoVia.Sockets.SSH2;

public class IChPacket
{
    /// <summary>
    /// Offset of the message ID, because the 4-byte packet length and the 1-byte padding length
    /// come first.
    /// </summary>
    public const int PayloadStartOffset = 5;
    #region Consts

    /// <summary>
    /// Growth granularity of the instance buffer: write_EnsureBuffer rounds new sizes up past a
    /// multiple of 128.
    /// </summary>
    protected const int _CONST_iAlignSize = 128;
    /// <summary>
    /// Minimum padding alignment when there is no cipher or the cipher's block is smaller. Half of
    /// it, 4, also serves as the size of the length field and as the minimum padding.
    /// </summary>
    protected const int _CONST_NoCipherBlockSize = 8;
    #endregion

    #region Fields
    /// <summary>
    /// Next byte to read. The read helpers push it to the bound when data runs short, so later
    /// reads fail too.
    /// </summary>
    protected int m_iReadOffset;
    /// <summary>
    /// End of the bytes written or received so far. ReadStart reuses it as the read bound, which is
    /// the end of the payload before the padding.
    /// </summary>
    protected int m_iWriteOffset;
    /// <summary>
    /// Total packet size, including the 4-byte length field but not any MAC or tag. -1 means the
    /// length is not known yet, and the stream reader uses this to decide whether it still needs
    /// the header.
    /// </summary>
    protected int m_iSize;
    /// <summary>
    /// Starts at 128 bytes and is replaced by a larger copy when needed. References obtained from
    /// GetRawData or the buffer-returning read_STRING keep pointing at the old array after a later
    /// growth.
    /// </summary>
    protected byte[] m_ARR_btData = new byte[_CONST_iAlignSize];
    /// <summary>
    /// Shared with other packets. WriteStart locks on it, and LOCAL supplies the cipher, MAC,
    /// compression and sequence number for outgoing data.
    /// </summary>
    protected IChProtocolSettings m_ProtocolSettings;
    #endregion

    #region Constructors
    public IChPacket(IChProtocolSettings ProtocolSettings)
    {
        m_ProtocolSettings = ProtocolSettings;
        Init();
    }
    #endregion

    /// <summary>
    /// Uses the LOCAL cipher's block size when it exceeds 8, otherwise 8. For example, a 16-byte
    /// block cipher gives 16 and no cipher gives 8.
    /// </summary>
    protected int GetPacketAlignSize()
    {
        if (m_ProtocolSettings.LOCAL.Cipher != null && m_ProtocolSettings.LOCAL.Cipher.BlockSize > _CONST_NoCipherBlockSize)
        {
            return m_ProtocolSettings.LOCAL.Cipher.BlockSize;
        }
        return _CONST_NoCipherBlockSize;
    }

    public void Init()
    {
        Empty();
    }

    /// <summary>
    /// Resets both cursors and marks the size as unknown. The buffer keeps its bytes and its
    /// capacity.
    /// </summary>
    public virtual void Empty()
    {
        m_iReadOffset = 0;
        m_iWriteOffset = 0;
        m_iSize = -1; // iDataLength
    }

    public bool IsEmpty()
    {
        return m_iWriteOffset <= 0;
    }

    #region new stuff
    /// <summary>
    /// Returns the internal buffer itself, not a copy. Only the first iSize bytes, up to the
    /// current write offset, are meaningful.
    /// </summary>
    public byte[] GetRawData(out int iSize)
    {
        iSize = m_iWriteOffset;
        return m_ARR_btData;
    }

    /// <summary>
    /// Decodes bytes 0 up to the write offset. With bEmpty the cursors are reset after decoding,
    /// and the returned string is unaffected.
    /// </summary>
    public string GetRawDataAsASCII(bool bEmpty = false)
    {
        string strRaw = ByteUtil.ByteArrayToAsciiString(m_ARR_btData, 0, m_iWriteOffset);
        if (bEmpty)
        {
            Empty();
        }
        return strRaw;
    }


    #region Reader
    /// <summary>
    /// Expects m_iSize to be set and the whole packet to be buffered. It reads the padding length
    /// at offset 4 and leaves the cursor on the message ID at offset 5. Example: m_iSize 32 with
    /// padding 11 makes the read bound 21.
    /// </summary>
    protected void ReadStart()
    {
        m_iReadOffset = _CONST_NoCipherBlockSize / 2;
        // subtract padding length (and leave the MAC or tag after the packet out of the read bound)
        m_iWriteOffset = m_iSize - read_BYTE();
    }

    /// <summary>
    /// Rewinds to the message ID so the payload can be parsed again from its start.
    /// </summary>
    public int ResetReadOffset()
    {
        m_iReadOffset = PayloadStartOffset;
        return m_iReadOffset;
    }

    public int GetReadOffset()
    {
        return m_iReadOffset;
    }

    /// <summary>
    /// Advances iOffset by iRead only when that many bytes remain before iMaxOffset. The
    /// subtraction form avoids int overflow for a large iRead. On failure, including a negative
    /// iRead, the offset jumps to iMaxOffset, so every later read from there also fails.
    /// </summary>
    protected static bool read(int iRead, ref int iOffset, int iMaxOffset)
    {
        if (iRead >= 0 && iRead <= iMaxOffset - iOffset)
        {
            iOffset += iRead;
            return true;
        }
        else
        {
            iOffset = iMaxOffset;
            return false;
        }
    }

    /// <summary>
    /// Returns 0 when no byte remains, which a caller cannot tell apart from a real zero byte.
    /// </summary>
    public static byte read_BYTE(byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
    {
        if (read(1, ref iOffset, iOffsetUpperBound))
        {
            return ARR_btSource[iOffset - 1];
        }
        else
        {
            return 0;
        }
    }

    public byte read_BYTE()
    {
        return read_BYTE(m_ARR_btData, ref m_iReadOffset, m_iWriteOffset);
    }

    /// <summary>
    /// Any nonzero byte reads as true, and so does nothing else: missing data gives false.
    /// </summary>
    public bool read_BOOL()
    {
        return read_BYTE() != 0;
    }

    /// <summary>
    /// Big-endian: bytes 00 00 01 02 give 258. Returns 0 when fewer than 4 bytes remain.
    /// </summary>
    public static uint read_UINT32(byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
    {
        if (read(4, ref iOffset, iOffsetUpperBound))
        {
            return ((uint)ARR_btSource[iOffset - 4] << 24) +
                ((uint)ARR_btSource[iOffset - 3] << 16) +
                ((uint)ARR_btSource[iOffset - 2] << 8) +
                ARR_btSource[iOffset - 1];
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// No bounds check and no cursor movement, so the caller must ensure that 4 bytes exist at
    /// iOffset.
    /// </summary>
    protected static uint read_UINT32(byte[] ARR_btSource, int iOffset)
    {
        return ((uint)ARR_btSource[iOffset] << 24) +
                ((uint)ARR_btSource[iOffset + 1] << 16) +
                ((uint)ARR_btSource[iOffset + 2] << 8) +
                ARR_btSource[iOffset + 3];
    }

    public uint read_UINT32()
    {
        return read_UINT32(m_ARR_btData, ref m_iReadOffset, m_iWriteOffset);
    }

    /// <summary>
    /// Returns the offset where the string bytes start and advances past them. A length above
    /// int.MaxValue turns negative after the cast, so read rejects it. On any failure iStringSize
    /// becomes 0 and the returned offset equals the bound.
    /// </summary>
    public static int read_STRING(out int iStringSize, byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
    {
        iStringSize = (int)read_UINT32(ARR_btSource, ref iOffset, iOffsetUpperBound);
        int iSourceOffset = iOffset;
        if (read(iStringSize, ref iOffset, iOffsetUpperBound))
        {
            return iSourceOffset;
        }
        else
        {
            iStringSize = 0;
            return iOffset;
        }
    }

    /// <summary>
    /// Copies the string out. Returns null both for a zero-length string and for truncated data.
    /// </summary>
    public static byte[]? read_STRING(byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
    {
        int iResultOffset, iResultSize;
        iResultOffset = read_STRING(out iResultSize, ARR_btSource, ref iOffset, iOffsetUpperBound);
        if (iResultSize > 0)
        {
            return ByteUtil.ExtractByteArray(ARR_btSource, iResultOffset, iResultSize);
        }
        else
        {
            return null;
        }
    }

    public static string read_STRING_ASCII(byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
    {
        int iResultOffset, iResultSize;
        iResultOffset = read_STRING(out iResultSize, ARR_btSource, ref iOffset, iOffsetUpperBound);
        if (iResultSize > 0)
        {
            return ByteUtil.ByteArrayToAsciiString(ARR_btSource, iResultOffset, iResultSize);
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unlike the static overload, it passes a zero size on to ExtractByteArray instead of
    /// returning null itself.
    /// </summary>
    public byte[]? read_STRING()
    {
        int iResultSize;
        int iResultOffset = read_STRING(out iResultSize, m_ARR_btData, ref m_iReadOffset, m_iWriteOffset);
        return ByteUtil.ExtractByteArray(m_ARR_btData, iResultOffset, iResultSize);
    }

    /// <summary>
    /// use in read_STRING loop
    /// </summary>
    public byte[] read_STRING(out int iOffset, out int iSize)
    {
        // Hands back the live buffer with the string's offset and size instead of copying, so
        // parsing loops avoid allocation. The slice stays valid only until the buffer is next
        // written.
        iOffset = read_STRING(out iSize, m_ARR_btData, ref m_iReadOffset, m_iWriteOffset);
        return m_ARR_btData;
    }

    /// <summary>
    /// Gives an empty string for zero-length or truncated data.
    /// </summary>
    public string read_STRING_ASCII()
    {
        int iResultSize;
        int iResultOffset = read_STRING(out iResultSize, m_ARR_btData, ref m_iReadOffset, m_iWriteOffset);
        if (iResultSize > 0)
        {
            return ByteUtil.ByteArrayToAsciiString(m_ARR_btData, iResultOffset, iResultSize);
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Advances past one length-prefixed string without copying it.
    /// </summary>
    public void ReadSkip_STRING()
    {
        int iOffset, iSize;
        read_STRING(out iOffset, out iSize);
    }

    /// <summary>
    /// Empty or truncated data yields the parameterless IChBigInteger instead of an error.
    /// </summary>
    public static Crypto.IChBigInteger read_MPINT(byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
    {
        int iResultOffset, iResultSize;
        iResultOffset = read_STRING(out iResultSize, ARR_btSource, ref iOffset, iOffsetUpperBound);
        if (iResultSize > 0)
        {
            return new Crypto.IChBigInteger(ByteUtil.ExtractByteArray(ARR_btSource, iResultOffset, iResultSize) ?? Array.Empty<byte>());
        }
        else
        {
            return new Crypto.IChBigInteger();
        }
    }

    public Crypto.IChBigInteger read_MPINT()
    {
        return read_MPINT(m_ARR_btData, ref m_iReadOffset, m_iWriteOffset);
    }

    /// <summary>
    /// Works from m_iSize rather than the read cursor, so parsing is not disturbed. It reads the
    /// padding length at offset 4 and copies from offset 5 everything before the padding, including
    /// the message ID. Example: m_iSize 32 and padding 11 give 32 - 4 - 1 - 11 = 16 bytes. Returns
    /// null when the size is unknown or nothing remains.
    /// </summary>
    public byte[]? ClonePayload()
    {
        if (m_iSize < 0)
        {
            return null;
        }
        int iReadOffset = sizeof(int);
        int iReadBufSize = m_iSize - sizeof(int);
        // msg id and padding size
        iReadBufSize -= sizeof(byte) + read_BYTE(m_ARR_btData, ref iReadOffset, m_iSize);
        if (iReadBufSize > 0)
        {
            byte[] arrPayload = new byte[iReadBufSize];
            System.Buffer.BlockCopy(m_ARR_btData, iReadOffset, arrPayload, 0, iReadBufSize);
            return arrPayload;
        }
        return null;
    }
    #endregion

    #region Builder
    #region High-Level Function
    /// <returns>btMsgID offset</returns>
    public int WriteStart(byte btMsgID)
    {
        // The lock on the shared settings is held until a WriteEnd overload releases it. Every
        // WriteStart must be followed by exactly one WriteEnd on the same thread, because
        // Monitor.Exit from another thread throws and other writers stay blocked.
        Monitor.Enter(m_ProtocolSettings);
        Empty();
        // packet length
        append_UINT32(0);
        // padding length
        append_BYTE(0);
        append_BYTE(btMsgID);
        // Always 5 after Empty plus the two header fields.
        return m_iWriteOffset - 1;
    }

    /// <summary>
    /// Sends while the lock is still held, so finalizing and sending happen together for each
    /// sequence number. The lock is released even if sending throws.
    /// </summary>
    public void WriteEnd(Action<IChPacket> SendFunc)
    {
        try
        {
            DoWriteEnd(false);
            SendFunc(this);
        }
        finally
        {
            Monitor.Exit(m_ProtocolSettings);
        }
    }

    /// <summary>
    /// The uncompressed copy of the message ID and payload is returned only when bReturnRawPayload
    /// is true; otherwise the result is null.
    /// </summary>
    public byte[] WriteEnd(bool bReturnRawPayload = false)
    {
        try
        {
            return DoWriteEnd(bReturnRawPayload);
        }
        finally
        {
            Monitor.Exit(m_ProtocolSettings);
        }
    }

    /// <summary>
    /// The order matters. The raw copy comes first and compression second, so padding is computed
    /// on the compressed size. The header is filled before the cipher and MAC run, so they cover
    /// the final bytes. LOCAL.PacketSeqNum is incremented for every packet finalized here.
    /// </summary>
    private byte[] DoWriteEnd(bool bReturnRawPayload = false)
    {
        int iAppendedSize;

        int iAlignSize = GetPacketAlignSize();
        byte[]? arrRawPayload = null;
        if (bReturnRawPayload)
        {
            // The copy spans the message ID through the last appended byte and is taken before
            // compression rewrites that region.
            arrRawPayload = new byte[m_iWriteOffset - PayloadStartOffset];
            Buffer.BlockCopy(m_ARR_btData, PayloadStartOffset, arrRawPayload, 0, m_iWriteOffset - PayloadStartOffset);
        }
        if (m_ProtocolSettings.LOCAL.Compression != null)
        {
            int iSize;
            // The compressed bytes replace everything from the message ID on, while the header
            // stays in place.
            byte[]? arrComped = m_ProtocolSettings.LOCAL.Compression.Process(m_ARR_btData, PayloadStartOffset, m_iWriteOffset - PayloadStartOffset, out iSize);
            if (arrComped != null)
            {
                m_iWriteOffset = PayloadStartOffset;
                append_BLOB(arrComped, 0, iSize);
            }
        }
        // With a CanVerify cipher or an encrypt-then-MAC MAC, alignment is measured from offset 4;
        // otherwise the whole packet, length field included, is aligned. Example with 21 bytes
        // written and alignment 8: the first branch gives 8 - 17 % 8 = 7 padding bytes (28 total),
        // and the second gives 8 - 21 % 8 = 3, raised to 11 below (32 total).
        if (
            (
                m_ProtocolSettings.LOCAL.Cipher != null &&
                m_ProtocolSettings.LOCAL.Cipher.CanVerify
            )
            ||
            (
                m_ProtocolSettings.LOCAL.MAC != null &&
                m_ProtocolSettings.LOCAL.MAC.IsETM
            )
        )
        {
            // encrypted payload
            iAppendedSize = iAlignSize - ((m_iWriteOffset - _CONST_NoCipherBlockSize / 2) % iAlignSize); // iOffset will be at least packet length field
        }
        else
        {
            // plain payload
            iAppendedSize = iAlignSize - (m_iWriteOffset % iAlignSize); // iOffset will be at least packet length field
        }
        // Padding below 4 bytes gets one more alignment unit, which keeps the total aligned. The
        // result lies between 4 and the alignment plus 3.
        if (iAppendedSize < _CONST_NoCipherBlockSize / 2)
        {
            // ensure at least 4 bytes paddings
            iAppendedSize += iAlignSize;
        }
        // The padding is random bytes, and its count is stored at offset 4 as a single byte.
        append_BLOB(IChCipher.RandomBytes(iAppendedSize));
        write_BYTE(4, (byte)iAppendedSize);

        // m_iSize marks the end of the padding; anything written after it is a tag or MAC.
        m_iSize = m_iWriteOffset;

        // The length field excludes itself: a 32-byte packet stores 28.
        write_UINT32(0, (uint)(m_iSize - sizeof(int)));
        if (m_ProtocolSettings.LOCAL.Cipher != null)
        {
            // Reserves tag space after m_iSize and gives CryptWithMacTag the offsets 0 and 4 and
            // the size m_iSize. The write offset then covers the tag.
            if (m_ProtocolSettings.LOCAL.Cipher.CanVerify)
            {
                // block cipher gcm 
                write_EnsureBuffer(m_iWriteOffset, m_ProtocolSettings.LOCAL.Cipher.MacTagSize);
                m_iWriteOffset += m_ProtocolSettings.LOCAL.Cipher.MacTagSize;
                m_ProtocolSettings.LOCAL.Cipher.CryptWithMacTag(m_ProtocolSettings.LOCAL.PacketSeqNum, m_ARR_btData, 0, sizeof(int), m_iSize);
            }
            else if (m_ProtocolSettings.LOCAL.MAC != null)
            {
                // any cipher has an MAC or nothing
                write_EnsureBuffer(m_iWriteOffset, m_ProtocolSettings.LOCAL.MAC.HashSize);

                // Encrypt-then-MAC: bytes from offset 4 onward are encrypted, leaving the length
                // readable. The MAC is then computed over the whole encrypted packet and written
                // at m_iSize.
                if (m_ProtocolSettings.LOCAL.MAC.IsETM)
                {
                    // etm cipher
                    m_ProtocolSettings.LOCAL.Cipher.Crypt(m_ProtocolSettings.LOCAL.PacketSeqNum, m_ARR_btData, sizeof(int), m_iSize - sizeof(int));
                    m_ProtocolSettings.LOCAL.MAC.ComputeHash(m_ARR_btData, m_iWriteOffset, m_ProtocolSettings.LOCAL.PacketSeqNum, m_ARR_btData, 0, m_iSize);
                    m_iWriteOffset += m_ProtocolSettings.LOCAL.MAC.HashSize;
                }
                else
                {
                    // all ciphers: mac then crypt
                    m_ProtocolSettings.LOCAL.MAC.ComputeHash(m_ARR_btData, m_iWriteOffset, m_ProtocolSettings.LOCAL.PacketSeqNum, m_ARR_btData, 0, m_iSize);
                    m_iWriteOffset += m_ProtocolSettings.LOCAL.MAC.HashSize;
                    m_ProtocolSettings.LOCAL.Cipher.Crypt(m_ProtocolSettings.LOCAL.PacketSeqNum, m_ARR_btData, 0, m_iSize);
                }
            }
        }
        m_ProtocolSettings.LOCAL.PacketSeqNum++;
        return arrRawPayload!;
    }

    /// <summary>
    /// True only when nothing lies after m_iSize. Once a MAC or tag is appended, the write offset
    /// exceeds m_iSize.
    /// </summary>
    public bool IsSendReady()
    {
        return m_iSize > 0 && m_iSize == m_iWriteOffset;
    }
    #endregion

    #region Write
    /// <summary>
    /// Grows the buffer to hold iWriteSize bytes at iWriteOffset, rounding up to the next multiple
    /// of 128 above the need; an exact multiple still gains 128. Examples: a need of 140 gives 256,
    /// and a need of 256 gives 384. Only bytes before m_iWriteOffset are carried into the new
    /// array.
    /// </summary>
    private void write_EnsureBuffer(int iWriteOffset, int iWriteSize)
    {
        iWriteOffset += iWriteSize;
        if (iWriteOffset <= m_ARR_btData.Length)
        {
            return;
        }
        // realign the offset
        iWriteOffset += _CONST_iAlignSize - (iWriteOffset % _CONST_iAlignSize);
        if (m_iWriteOffset > 0)
        {
            // bytes already exist in the buffer, must copy it over
            byte[] arrExtended = new byte[iWriteOffset];
            Buffer.BlockCopy(m_ARR_btData, 0, arrExtended, 0, m_iWriteOffset);
            // no need to delete the prev buffer
            m_ARR_btData = arrExtended;
        }
        else
        {
            m_ARR_btData = new byte[iWriteOffset];
        }
    }
    /// <summary>
    /// Copies without moving the write cursor; append_BLOB is the variant that advances it.
    /// </summary>
    private void write_RAW(int iWriteOffset, byte[] ARR_btBlob, int iBlobOffset, int iBlobSize)
    {
        write_EnsureBuffer(iWriteOffset, iBlobSize);
        Buffer.BlockCopy(ARR_btBlob, iBlobOffset, m_ARR_btData, iWriteOffset, iBlobSize);
    }

    public void append_BLOB(byte[] ARR_btBlob, int iBlobOffset, int iBlobSize)
    {
        write_RAW(m_iWriteOffset, ARR_btBlob, iBlobOffset, iBlobSize);
        m_iWriteOffset += iBlobSize;
    }

    public void append_BLOB(byte[] ARR_btBlob)
    {
        append_BLOB(ARR_btBlob, 0, ARR_btBlob.Length);
    }

    /// <summary>
    /// Writes at any offset without moving the cursor. WriteEnd uses it to fill in the padding
    /// length at offset 4.
    /// </summary>
    public void write_BYTE(int iWriteOffset, byte btValue)
    {
        write_EnsureBuffer(iWriteOffset, 1);
        m_ARR_btData[iWriteOffset] = btValue;
    }

    public void append_BYTE(byte btValue)
    {
        write_BYTE(m_iWriteOffset, btValue);
        m_iWriteOffset += 1;
    }

    public void append_BOOL(bool bValue)
    {
        append_BYTE(bValue ? SSHConst.ByteForTrue : SSHConst.ByteForFalse);
    }

    /// <summary>
    /// Writes big-endian and leaves the cursor unchanged. WriteEnd uses it to patch the length at
    /// offset 0.
    /// </summary>
    public void write_UINT32(int iWriteOffset, uint uValue)
    {
        write_EnsureBuffer(iWriteOffset, sizeof(int));
        m_ARR_btData[iWriteOffset] = (byte)(uValue >> 24);
        m_ARR_btData[iWriteOffset + 1] = (byte)(uValue >> 16);
        m_ARR_btData[iWriteOffset + 2] = (byte)(uValue >> 8);
        m_ARR_btData[iWriteOffset + 3] = (byte)uValue;
    }

    public void append_UINT32(uint uValue)
    {
        write_UINT32(m_iWriteOffset, uValue);
        m_iWriteOffset += 4;
    }

    /// <summary>
    /// A null array is written as a zero length with no bytes, the same as an empty one.
    /// </summary>
    public void append_STRING(byte[]? ARR_btString)
    {
        append_UINT32((uint)(ARR_btString == null ? 0 : ARR_btString.Length));
        if (ARR_btString != null)
        {
            append_BLOB(ARR_btString);
        }
    }

    /// <summary>
    /// Null and empty text both give a zero-length string.
    /// </summary>
    public void append_STRING_UTF8(string? strText)
    {
        append_STRING(string.IsNullOrEmpty(strText) ? null : System.Text.Encoding.UTF8.GetBytes(strText));
    }

    public void append_STRING_ASCII(string? strText)
    {
        append_STRING(string.IsNullOrEmpty(strText) ? null : ByteUtil.StringToAsciiByteArray(strText));
    }

    /// <summary>
    /// Writes the bytes ToByteArray returns as a plain string, with no sign-byte handling here,
    /// unlike the raw-bytes write_MPINT.
    /// </summary>
    public void append_MPINT(Crypto.IChBigInteger BN_value)
    {
        append_STRING(BN_value.ToByteArray());
    }
    #endregion

    #region Low-Level Function
    /// <summary>
    /// Replaces ARR_btDest with an array of exactly iReqSize when it is null or too small. The
    /// first iSaveSize bytes are copied over, or all bytes when iSaveSize is negative or too large.
    /// Unlike the instance version there is no rounding up.
    /// </summary>
    protected static void write_EnsureBuffer(ref byte[] ARR_btDest, int iReqSize, int iSaveSize = -1)
    {
        if (ARR_btDest != null && iReqSize <= ARR_btDest.Length)
        {
            return;
        }
        byte[] ARR_btExtended = new byte[iReqSize];
        if (ARR_btDest != null)
        {
            // buffer chunks
            if (iSaveSize < 0 || (iSaveSize > ARR_btDest.Length))
            {
                iSaveSize = ARR_btDest.Length;
            }
            if (iSaveSize > 0)
            {
                // bytes already exist in the buffer, must copy
                Buffer.BlockCopy(ARR_btDest, 0, ARR_btExtended, 0, iSaveSize);
            }
        }
        ARR_btDest = ARR_btExtended;
    }

    /// <summary>
    /// The static writers return the number of bytes written, so callers can advance their own
    /// offset.
    /// </summary>
    public static int write_BYTE(ref byte[] ARR_btDest, int iDestOffset, byte btValue)
    {
        write_EnsureBuffer(ref ARR_btDest, iDestOffset + 1, iDestOffset);
        ARR_btDest[iDestOffset] = btValue;
        return 1;
    }

    public static int write_BOOL(ref byte[] ARR_btDest, int iDestOffset, bool bValue)
    {
        return write_BYTE(ref ARR_btDest, iDestOffset, bValue ? SSHConst.ByteForTrue : SSHConst.ByteForFalse);
    }

    public static int write_UINT32(ref byte[] ARR_btDest, int iDestOffset, uint uValue)
    {
        write_EnsureBuffer(ref ARR_btDest, iDestOffset + sizeof(int), iDestOffset);
        ARR_btDest[iDestOffset++] = (byte)(uValue >> 24);
        ARR_btDest[iDestOffset++] = (byte)(uValue >> 16);
        ARR_btDest[iDestOffset++] = (byte)(uValue >> 8);
        ARR_btDest[iDestOffset++] = (byte)uValue;

        return sizeof(int);
    }

    /// <summary>
    /// A null string writes only a zero length. Otherwise the result is 4 plus the string length.
    /// </summary>
    public static int write_STRING(ref byte[] ARR_btDest, int iDestOffset, byte[]? ARR_btString)
    {
        if (ARR_btString == null)
        {
            return write_UINT32(ref ARR_btDest, iDestOffset, 0);
        }
        int iResult = write_UINT32(ref ARR_btDest, iDestOffset, (uint)ARR_btString.Length);
        iDestOffset += iResult;

        write_EnsureBuffer(ref ARR_btDest, iDestOffset + ARR_btString.Length, iDestOffset);
        Buffer.BlockCopy(ARR_btString, 0, ARR_btDest, iDestOffset, ARR_btString.Length);

        return iResult + ARR_btString.Length;
    }

    public static int write_STRING_UTF8(ref byte[] ARR_btDest, int iDestOffset, string? strText)
    {
        return write_STRING(ref ARR_btDest, iDestOffset, string.IsNullOrEmpty(strText) ? null : System.Text.Encoding.UTF8.GetBytes(strText));
    }

    public static int write_MPINT(ref byte[] ARR_btDest, int iDestOffset, byte[] ARR_btMpint)
    {
        return write_MPINT(ref ARR_btDest, iDestOffset, ARR_btMpint, 0, ARR_btMpint.Length);
    }

    /// <summary>
    /// SSH mpints are signed, so a leading byte with its top bit set gets a 0x00 prefix to keep the
    /// value positive. Example: 80 01 is written as length 3 followed by 00 80 01. A null array or
    /// a size of zero or less writes length 0, which encodes zero.
    /// </summary>
    public static int write_MPINT(ref byte[] ARR_btDest, int iDestOffset, byte[] ARR_btMpint, int iMpintOffset, int iMpintSize)
    {
        int iResult;
        int iPrefix = 0;

        if (ARR_btMpint == null || iMpintSize <= 0)
        {
            return write_UINT32(ref ARR_btDest, iDestOffset, 0);
        }
        if ((ARR_btMpint[iMpintOffset] & 0x80) != 0)
        {
            iPrefix = 1;
        }
        iResult = write_UINT32(ref ARR_btDest, iDestOffset, (uint)(iPrefix + iMpintSize));
        iDestOffset += iResult;

        write_EnsureBuffer(ref ARR_btDest, iDestOffset + (iPrefix + iMpintSize), iDestOffset);
        if (iPrefix > 0)
        {
            // Cleared explicitly because a reused destination array may still hold old bytes at
            // this position.
            Array.Clear(ARR_btDest, iDestOffset, iPrefix);
        }
        Buffer.BlockCopy(ARR_btMpint, iMpintOffset, ARR_btDest, iDestOffset + iPrefix, iMpintSize);

        return iResult + (iPrefix + iMpintSize);
    }

    public static int write_MPINT(ref byte[] ARR_btDest, int iDestOffset, Crypto.IChBigInteger BN_value)
    {
        return write_STRING(ref ARR_btDest, iDestOffset, BN_value.ToByteArray());
    }

    /// <summary>
    /// Returns the end offset, iDestOffset plus iValueSize, rather than the byte count the other
    /// static writers return.
    /// </summary>
    public static int write_BLOB(ref byte[] ARR_btDest, int iDestOffset, byte[] ARR_btBlob, int iValueOffset, int iValueSize)
    {
        write_EnsureBuffer(ref ARR_btDest, iDestOffset + iValueSize, iDestOffset);
        Buffer.BlockCopy(ARR_btBlob, iValueOffset, ARR_btDest, iDestOffset, iValueSize);
        return iDestOffset + iValueSize;
    }
    #endregion
    #endregion
    #endregion
}
