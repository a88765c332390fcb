using Drabedex.DataModels;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Sockets.TCPDirect;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;

namespace Drabedex.Tests;

// The address book's entries and the global settings, saved and read back through the home folder.
public class SessionTokenTests : IDisposable
{
	private readonly string m_strHome = Directory.CreateTempSubdirectory("drabedex-home-").FullName;
	private readonly IChHomeFolderManager m_HomeFolderManager = new IChHomeFolderManager();

	/// <summary>
	/// Every test here resolves its paths through this manager, so it must point at the fresh
	/// temporary folder before any save or load.
	/// </summary>
	public SessionTokenTests() => m_HomeFolderManager.SetHomeFolder(m_strHome);

	public void Dispose() => Directory.Delete(m_strHome, true);

	[Fact]
	public void SessionToken_SaveLoad_WithNotesAndStoredPassword()
	{
		IChSessionToken token = new IChSessionToken() { FilePath = "Web" };
		token.ConnectionType = EnumConnectionType.TcpIp;
		token.TCPIP.RemoteAddress = "example.org";
		token.TCPIP.DefaultProtocol = EnumTcpIpProtocol.SSH;
		token.TCPIP.SSH.RemotePort = 2222;
		token.TCPIP.SSH.ExecCommand = "top -d 1";
		token.AutoLogin.IsEnabled = true;
		token.AutoLogin.UserName = "alice";
		token.AutoLogin.Password = "pässwörd 12";
		token.MISC.NoWindowTitleChange = true;
		token.Save(m_HomeFolderManager);
		token.SaveNotes("first line\nsecond line", m_HomeFolderManager);

		// Save puts the token at AddressBook/Web.tkn under the home folder; the password must not
		// appear there as written, though Load restores it below.
		Assert.DoesNotContain("pässwörd", File.ReadAllText(Path.Combine(m_strHome, "AddressBook", "Web.tkn")));

		IChSessionToken loaded = new IChSessionToken();
		loaded.Load("Web", m_HomeFolderManager);
		Assert.Equal((EnumConnectionType.TcpIp, "example.org", EnumTcpIpProtocol.SSH, 2222, "top -d 1", true),
			(loaded.ConnectionType, loaded.TCPIP.RemoteAddress, loaded.TCPIP.DefaultProtocol, loaded.TCPIP.SSH.RemotePort, loaded.TCPIP.SSH.ExecCommand, loaded.MISC.NoWindowTitleChange));
		Assert.Equal(("alice", "pässwörd 12"), (loaded.AutoLogin.UserName, loaded.AutoLogin.Password));
		Assert.Equal("first line\nsecond line", loaded.LoadNotes(m_HomeFolderManager));
		// ReadConnectionType is static and reads only the connection type from the saved token.
		Assert.Equal(EnumConnectionType.TcpIp, IChSessionToken.ReadConnectionType("Web", m_HomeFolderManager));
		Assert.False(loaded.IsModified);

		// Saving empty notes makes the static LoadNotes return an empty string rather than null.
		loaded.SaveNotes("", m_HomeFolderManager);
		Assert.Equal(string.Empty, IChSessionToken.LoadNotes("Web", m_HomeFolderManager));
	}

	[Fact]
	public void GlobalSettings_SaveLoad()
	{
		IChGlobalSettings settings = new IChGlobalSettings();
		// No settings have been saved in this folder yet, and the loaded object is still expected
		// to accept changes.
		settings.LoadFromHomeFolder(m_strHome);
		List<string> LIST_strChanged = new();
		// Changes in nested groups are reported under dotted paths such as
		// GENERAL.BACKGROUND.Mode.
		settings.PropertyChanged += (sender, e) => LIST_strChanged.Add(e.PropertyName);

		settings.GENERAL.ColorTheme = IChGlobalSettings_GENERAL.EnumColorTheme.Dark;
		settings.GENERAL.BACKGROUND.Mode = IChGlobalBaseSettings_BACKGROUND.EnumMode.RandomImage;
		settings.TERMINAL.ScrollbackBufferSize = 5000;
		settings.TERMINAL.UseLeftAltAsUnixMeta = true;
		settings.LOGIN_AGENT.CacheSSHLoginData = true;
		settings.PRINT.Mode = IChLocalPrint.EnumMode.SaveToFile;
		Assert.True(settings.IsModified);
		Assert.Contains("GENERAL.BACKGROUND.Mode", LIST_strChanged);
		Assert.Contains("TERMINAL.ScrollbackBufferSize", LIST_strChanged);
		// The file goes where LoadFromHomeFolder looks, and the round trip below depends on that.
		settings.SaveToFile(Drabedex.IChAppHomeFolderManager.GetAbsFilePath_GlobalSettings(m_strHome));

		IChGlobalSettings loaded = new IChGlobalSettings();
		loaded.LoadFromHomeFolder(m_strHome);
		Assert.Equal((IChGlobalSettings_GENERAL.EnumColorTheme.Dark, IChGlobalBaseSettings_BACKGROUND.EnumMode.RandomImage, 5000, true, true, IChLocalPrint.EnumMode.SaveToFile),
			(loaded.GENERAL.ColorTheme, loaded.GENERAL.BACKGROUND.Mode, loaded.TERMINAL.ScrollbackBufferSize, loaded.TERMINAL.UseLeftAltAsUnixMeta, loaded.LOGIN_AGENT.CacheSSHLoginData, loaded.PRINT.Mode));
		Assert.False(loaded.IsModified);
	}

	// Only the saved settings mark them modified: state kept elsewhere (the master key, the settings window's home folder) does not hold the window open.
	[Fact]
	public void GlobalSettings_StateOutsideTheFile_LeavesThemUnmodified()
	{
		IChGlobalSettings settings = new IChGlobalSettings();
		settings.LoadFromHomeFolder(m_strHome);
		settings.HasPassphraseMasterKey = true;
		Assert.False(settings.IsModified);
	}

	[Fact]
	public void ConnectionSettingsInUrlQuery_EncodeDecode()
	{
		// With TLS off the host name is dropped and the result is empty; decoding an empty string
		// gives TLS off and an empty host, so both directions treat empty as the default.
		Assert.Equal(string.Empty, IChTCPDirect.EncodeSettings(false, "ignored"));
		IChTCPDirect.DecodeSettings(IChTCPDirect.EncodeSettings(true, "www.example.org"), out bool bEnableTls, out string strHostName);
		Assert.Equal((true, "www.example.org"), (bEnableTls, strHostName));
		IChTCPDirect.DecodeSettings("", out bEnableTls, out strHostName);
		Assert.Equal((false, ""), (bEnableTls, strHostName));

		// A command, a nullable X11 switch, a display and a key file name must all come back
		// unchanged.
		IChSSH2.DecodeSettings(IChSSH2.EncodeSettings("ls -l /tmp", true, "localhost:0", "id_ed25519"),
			out string strCommand, out bool? bX11, out string strDisplay, out string strKeyFile);
		Assert.Equal(("ls -l /tmp", (bool?)true, "localhost:0", "id_ed25519"), (strCommand, bX11, strDisplay, strKeyFile));
	}

	// A raw TCP URL asking for TLS with no port: TLS is on, on TLS's own port.
	[Fact]
	public async Task Session_TcpUrlWithTlsAndNoPort_TlsOnItsPort()
	{
		IChSession session = new IChSession(null);
		session.SetHomeFolderManager(m_HomeFolderManager);
		IChSessionToken token = null;
		// The callback receives the token built from the URL and answers false, after which
		// StartSessionAsync returns false; only the captured token is inspected. With tls=true and
		// no port, the port must be 443.
		Assert.False(await session.StartSessionAsync("tcp://example.org?tls=true", null, (t, _) => { token = t; return Task.FromResult(false); }));
		Assert.Equal((true, 443), (token.TCPIP.TCPDirect.EnableTls, token.TCPIP.TCPDirect.RemotePort));
	}
}
