/*
 * Holds the per-connection SSH2 state: the shared host key and session ID, one cipher, MAC,
 * compression and packet sequence number per direction, preferred algorithm names, and a channel
 * ID counter. ResetForNewSession returns all negotiated state to its starting values.
 */
using System;
using System.Threading;

namespace ValvoVia.Sockets.SSH2;

public class IChProtocolSettings
{

    #region Fields
    /// <summary>
    /// Starts at 1 because GetNextChannelID never hands out 0.
    /// </summary>
    protected uint m_uNextChannelID = 1;
    #endregion

    #region Types
    public struct _CONFIG
    {
        public string SoftwareIdent;
        public IChCipher? Cipher;
        public IChMAC? MAC;
        public IChCompression? Compression;
        public uint PacketSeqNum;
    }
    #endregion

    [Flags]
    public enum EnumOptionFlags : byte
    {
        None = 0,
        Init = EnumOptionFlags.None,
        X11Forwarding = 1 << 0,
        AgentForwarding = 1 << 1,
    }

    public struct _COMMON
    {
        public IChHostKey? HostKey;
        public byte[]? SessionID;
    }
    public _COMMON COMMON;
    public _CONFIG LOCAL;
    public _CONFIG REMOTE;


    public struct _PREF_NAMES
    {
        public string UserAuth;
        public string KeyEx;
        public string HostKey;
        public string Cipher;
        public string MAC;
        public string Compression;
    }

    public _PREF_NAMES PREF;

    public uint GetNextChannelID()
    {
        // After handing out uint.MaxValue, the increment wraps the counter to 0, so the next call
        // restarts at 1.
        if (m_uNextChannelID == 0)
        {
            // wrap around
            m_uNextChannelID = 1;
        }
        return m_uNextChannelID++;
    }

    public IChSessionKey? NewSessionKey;
    public string? PrivateKeyFolderPath;

    public string PrivateKeyFileName;
    public EnumOptionFlags ActiveOptionFlags;

    /// <summary>
    /// Created signaled, so waiters pass until something resets it; ResetForNewSession signals it
    /// again.
    /// </summary>
    public ManualResetEventSlim NewSessionKeyExDone = new ManualResetEventSlim(true);

    public void ResetForNewSession()
    {
        m_uNextChannelID = 1;

        NewSessionKey = null;
        NewSessionKeyExDone.Set();
        COMMON.HostKey = null;
        COMMON.SessionID = null;
        LOCAL.Cipher = REMOTE.Cipher = null;
        LOCAL.MAC = REMOTE.MAC = null;
        LOCAL.Compression = REMOTE.Compression = null;

        // Each new session restarts both sequence counters at zero.
        LOCAL.PacketSeqNum = REMOTE.PacketSeqNum = 0;
        ActiveOptionFlags = EnumOptionFlags.None;
    }

    public void ResetCompression()
    {
        // Either direction may have no compression, hence the null checks.
        LOCAL.Compression?.Reset();
        REMOTE.Compression?.Reset();
    }
}
