using System;
using ValvoVia;
using ValvoVia.Sockets.SSH2;

namespace Drabedex
{
	// The program's one login agent: the in-app credential cache (IChLoginAgent) that the SSH sessions ask through
	// Query (an IChLoginAgent.QueryCallback) while caching is started, and its status for the main window's indicator.
	// The OpenSSH agent of Windows cannot be reached from here: IsOpenSSHAgentEnabled stays false.
	public static class LoginAgent
	{
		public class IChStatus : IChNotifyPropertyChanged
		{
			private bool m_bCacheSSHLoginData;

			public bool CacheSSHLoginData
			{
				get { return m_bCacheSSHLoginData; }
				internal set { SetValue(ref m_bCacheSSHLoginData, value); }
			}

			public bool IsOpenSSHAgentEnabled
			{
				get { return false; }
			}
		}

		private static readonly IChLoginAgent m_AGENT = new IChLoginAgent();

		public static IChStatus STATUS { get; } = new IChStatus();

		public static bool IsOpenSSHAgentEnabled
		{
			get { return STATUS.IsOpenSSHAgentEnabled; }
		}

		public static event EventHandler CollectionChanged
		{
			add { m_AGENT.CollectionChanged += value; }
			remove { m_AGENT.CollectionChanged -= value; }
		}

		public static void Start()
		{
			m_AGENT.IsEnabled = true;
			STATUS.CacheSSHLoginData = true;
		}

		// Caching stops and what was cached is forgotten.
		public static void Stop()
		{
			m_AGENT.IsEnabled = false;
			STATUS.CacheSSHLoginData = false;
			m_AGENT.DeleteAll(true);
		}

		public static bool Query(IChLoginAgent.EnumQueryCommand enCommand, IChLoginAgent.IChCachedItem Item)
		{
			return m_AGENT.Query(enCommand, Item);
		}

		public static bool Add(IChLoginAgent.IChCachedItem Item, bool bNotifyCollectionChanged)
		{
			return m_AGENT.Add(Item, bNotifyCollectionChanged);
		}

		public static bool Delete(IChLoginAgent.IChCachedItem Item, bool bNotifyCollectionChanged)
		{
			return m_AGENT.Delete(Item, bNotifyCollectionChanged);
		}

		public static void DeleteAll(bool bNotifyCollectionChanged)
		{
			m_AGENT.DeleteAll(bNotifyCollectionChanged);
		}

		public static void EnumerateItems<T>(Func<IChLoginAgent.IChCachedItem, T, bool> OnItem, T State)
		{
			m_AGENT.EnumerateItems(OnItem, State);
		}
	}
}
