using System;
using System.Collections.Generic;

namespace ValvoVia.Sockets.SSH2
{
	// The login agent's credential cache: what a user entered to log in (password, keyboard-interactive answers; found
	// again by a hash of user name, host key and prompts) and unlocked private keys (found by their public-key blob).
	// SSH sessions ask it through QueryCallback; the login-agent pane lists and removes its items.
	public class IChLoginAgent
	{
		// Windows Hello key ids of the RSA keys of Windows Hello: the default one, and "<id><suffix>" for the others.
		public const string WinHello_DefaultKeyId = "Drabedex";
		public const string WinHello_KeyIdSuffix = "@Drabedex";

		public enum EnumQueryCommand
		{
			Find,					// fills AuthData, Comment and FileName of the item asked with from the cached one
			Add,
			Delete,
			CanAdd,					// whether caching is on (the item is null)
			GetSSHPublicKeyBlobs,	// AuthData becomes the IChPublicKeyBlobList of the cached private keys (agent forwarding)
		}

		public delegate bool QueryCallback(EnumQueryCommand enCommand, IChCachedItem Item);

		public class IChCachedItem
		{
			public string AuthName { get; private set; }			// "ssh-password", "ssh-kbdint" or the key type of a private key
			public byte[] SearchKey { get; private set; }
			public object AuthData { get; internal set; }			// IList<string> of answers, or IChPrivateKeyFile
			public string Comment { get; internal set; }
			public string FileName { get; internal set; }

			public IChCachedItem(string strAuthName, byte[] ARR_btSearchKey, object authData = null, string strComment = null, string strFileName = null)
			{
				AuthName = strAuthName ?? string.Empty;
				SearchKey = ARR_btSearchKey ?? Array.Empty<byte>();
				AuthData = authData;
				Comment = strComment ?? string.Empty;
				FileName = strFileName ?? string.Empty;
			}

			public bool IsSameAs(IChCachedItem Item)
			{
				return (Item != null) && (AuthName == Item.AuthName) && ByteUtil.IsEqual(SearchKey, Item.SearchKey);
			}

			// Forgets the credential (a key is disposed).
			public void Clear()
			{
				(AuthData as IDisposable)?.Dispose();
				AuthData = null;
				Array.Clear(SearchKey);
			}
		}

		private readonly List<IChCachedItem> m_LIST_Items = new List<IChCachedItem>();
		private readonly object m_LOCK = new object();

		public bool IsEnabled { get; set; }

		public event EventHandler CollectionChanged;

		private void NotifyCollectionChanged(bool bNotify)
		{
			if (bNotify)
			{
				CollectionChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool Query(EnumQueryCommand enCommand, IChCachedItem Item)
		{
			switch (enCommand)
			{
				case EnumQueryCommand.Find:
					lock (m_LOCK)
					{
						IChCachedItem Cached = m_LIST_Items.Find(ITEM => ITEM.IsSameAs(Item));
						if (Cached == null)
						{
							return false;
						}

						Item.AuthData = Cached.AuthData;
						Item.Comment = Cached.Comment;
						Item.FileName = Cached.FileName;
						return true;
					}

				case EnumQueryCommand.Add:
					return Add(Item, true);

				case EnumQueryCommand.Delete:
					return Delete(Item, true);

				case EnumQueryCommand.CanAdd:
					return IsEnabled;

				case EnumQueryCommand.GetSSHPublicKeyBlobs:
					IChPublicKeyBlobList PublicKeyBlobs = new IChPublicKeyBlobList();
					lock (m_LOCK)
					{
						foreach (IChCachedItem ITEM in m_LIST_Items)
						{
							if (ITEM.AuthData is IChPrivateKeyFile)
							{
								PublicKeyBlobs.Add(ITEM.SearchKey, ITEM.Comment);
							}
						}
					}
					Item.AuthData = PublicKeyBlobs;
					return true;
			}

			return false;
		}

		// Caches the item (in place of one with the same search key); false when caching is off or the item is empty.
		public bool Add(IChCachedItem Item, bool bNotify)
		{
			if (!IsEnabled || Item == null || Item.SearchKey.Length == 0 || Item.AuthData == null)
			{
				return false;
			}

			lock (m_LOCK)
			{
				m_LIST_Items.RemoveAll(ITEM => ITEM.IsSameAs(Item));
				m_LIST_Items.Add(Item);
			}
			NotifyCollectionChanged(bNotify);
			return true;
		}

		public bool Delete(IChCachedItem Item, bool bNotify)
		{
			bool bDeleted;
			lock (m_LOCK)
			{
				bDeleted = m_LIST_Items.RemoveAll(ITEM => ITEM == Item || ITEM.IsSameAs(Item)) > 0;
			}
			NotifyCollectionChanged(bNotify && bDeleted);
			return bDeleted;
		}

		public void DeleteAll(bool bNotify)
		{
			lock (m_LOCK)
			{
				m_LIST_Items.Clear();
			}
			NotifyCollectionChanged(bNotify);
		}

		// Calls OnItem(item, State) for each cached item until it returns false.
		public void EnumerateItems<T>(Func<IChCachedItem, T, bool> OnItem, T State)
		{
			IChCachedItem[] ARR_Items;
			lock (m_LOCK)
			{
				ARR_Items = m_LIST_Items.ToArray();
			}

			foreach (IChCachedItem ITEM in ARR_Items)
			{
				if (!OnItem(ITEM, State))
				{
					break;
				}
			}
		}
	}
}
