/*
 * Wraps one key pair from the keys folder as a bindable list item: it keeps the private key's file
 * name and the public key loaded from the matching "<name>.pub" file. Most displayed values are
 * read straight from that public key, so they change only when the public key object does.
 * ChangeComment writes a new comment back to the same .pub file and raises notifications for both
 * comment properties. The two Compare overloads give the natural file-name order that the pane's
 * sorted list relies on for binary search.
 */
using System.IO;
using System.Windows;
using ValvoVia;
using ValvoVia.Sockets.SSH2;
using Windows.Security.Credentials;


namespace Drabedex.Controls
{
	public partial class ChPrivateKeyManagerPane
	{
		/// <summary>
		/// Only FileName (through SetValue) and ChangeComment raise change notifications; every
		/// other property is computed from m_PublicKey on each read.
		/// </summary>
		public class IChPrivateKeyItem : IChNotifyPropertyChanged
		{
			private string													m_strFileName;
			private IChPublicKeyFile										m_PublicKey;


			public string													FileName
			{
				get => m_strFileName;
				set => SetValue(ref m_strFileName, value, nameof(FileName));
			}


			public string													SSHKeyIdent
			{
				get => m_PublicKey.SSHKeyIdent;
			}
			
			
			public IChPublicKeyAlgorithm.EnumType							KeyType
			{
				get => m_PublicKey.KeyType;
			}
			
			
			public int														KeyLength
			{
				get => m_PublicKey.KeySizeInBits;
			}
			
			
			public string													Comment
			{
				get => m_PublicKey.Comment;
			}
			
			
			public string													CommentWithInfo
			{
				get => GetCommentWithInfo();
			}


			public IChPublicKeyFile											PublicKeyFile
			{
				get => m_PublicKey;
			}

			
			/// <summary>
			/// True for the two security-key types and for RSA_WH; the pane uses this to skip these
			/// items when changing passphrases.
			/// </summary>
			public bool														IsUsingWindowsHello
			{
				get => (m_PublicKey.KeyType == IChPublicKeyAlgorithm.EnumType.ECDSA_SK) || (m_PublicKey.KeyType == IChPublicKeyAlgorithm.EnumType.Ed25519_SK) || (m_PublicKey.KeyType == IChPublicKeyAlgorithm.EnumType.RSA_WH);
			}


			public				IChPrivateKeyItem(string strFileName, IChPublicKeyFile PublicKey)
			{
				m_strFileName = strFileName;
				m_PublicKey = PublicKey;
			}
			
			
			public string													GetPublicKeyFileContent()
			{
				return m_PublicKey.GetAsFileContent();
			}


			public byte[] GetPublicKeyBlob()
			{
				return m_PublicKey.GetAsBlob();
			}


			public static int Compare(IChPrivateKeyItem Item_1, IChPrivateKeyItem Item_2)
			{
				return StringUtil.NaturalFileNameComparer(Item_1.FileName, Item_2.FileName);
			}


			/// <summary>
			/// Lets a search compare an item against a bare file name without building an item, as
			/// RenamePrivateKeyItem does.
			/// </summary>
			public static int Compare(IChPrivateKeyItem Item_1, string strFileNamw)
			{
				return StringUtil.NaturalFileNameComparer(Item_1.FileName, strFileNamw);
			}


			/// <summary>
			/// Shows the Windows Hello key id, with " • " and the comment appended when the comment
			/// is non-empty; if the key is not Windows Hello or the unformatted id is empty, it
			/// returns just the comment. For example, id "abc" and comment "work" give "abc •
			/// work".
			/// </summary>
			private string GetCommentWithInfo()
			{
				if (m_PublicKey.IsWindowsHello)
				{
					string											strKeyId = IChPublicKeyAlgorithm_RSA_WH.UnformatWindowsHelloKeyId(m_PublicKey.WindowsHelloKeyId);


					if (!string.IsNullOrEmpty(strKeyId))
					{
						if (!string.IsNullOrEmpty(m_PublicKey.Comment))
						{
							strKeyId += $" • {m_PublicKey.Comment}";
						}

						return strKeyId;
					}
				}

				return m_PublicKey.Comment;
			}


			/// <summary>
			/// The .pub path is rebuilt from strAbsFolderPath and FileName, so the caller must pass
			/// the folder the item was loaded from. An unchanged comment writes nothing and raises
			/// no notifications.
			/// </summary>
			public void ChangeComment(string strAbsFolderPath, string strNewComment)
			{
				if (m_PublicKey.Comment != strNewComment)
				{
					m_PublicKey.Comment = strNewComment;

					m_PublicKey.SaveToFile(Path.Combine(strAbsFolderPath, FileName + ".pub"));

					NotifyPropertyChanged(nameof(Comment));
					NotifyPropertyChanged(nameof(CommentWithInfo));
				}
			}


			public static IChPrivateKeyItem Create(string strAbsFolderPath, string strFileName)
			{
				// There is no try here, so any exception from loading the .pub file reaches the
				// caller, which is expected to report it.
				return new IChPrivateKeyItem(strFileName, IChPublicKeyFile.Load(Path.Combine(strAbsFolderPath, strFileName + ".pub")));
			}
		}
	}
}
