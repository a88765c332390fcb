/*
 * Checks how connection URLs of each scheme are parsed and formatted again. It also checks the
 * round trip of serial port settings through their comma-separated string and the file paths the
 * home-folder manager builds. Only the last test touches the disk: it creates a home folder under
 * the temp path and deletes it in the finally block.
 */
using Drabedex;
using ValvoVia.SerialDevice;
using ValvoVia.Sockets;
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;

namespace Drabedex.Tests;

// Connection URLs, the serial settings string and the home folder's paths.
public class SavedSettingsTests
{
	[Theory]
	[InlineData("ssh://user:pw@example.org:2222/?cmd=ls", "ssh", "user", "pw", "example.org", "2222", "cmd=ls", "")]
	[InlineData("telnet://[2001:db8::1]:23", "telnet", "", "", "2001:db8::1", "23", "", "")]
	[InlineData("tcp://h:443?tls=true#note", "tcp", "", "", "h", "443", "tls=true", "note")]
	[InlineData("tcp://h:443#tls", "tcp", "", "", "h", "443", "", "tls")]
	[InlineData("serial://COM3?115200", "serial", "", "", "COM3", "", "115200", "")]
	[InlineData("ab://Servers/Web 1:ssh", "ab", "", "", "Servers/Web 1", "ssh", "", "")]
	[InlineData("winpty://C:/Windows/System32/cmd.exe", "winpty", "", "", "C:\\Windows\\System32\\cmd.exe", "", "", "")]
	public void ConnectUrl_ParsesEachScheme(string strUrl, string strScheme, string strUser, string strPassword, string strHost, string strPort, string strQuery, string strFragment)
	{
		IChConnectUrl url = IChConnectUrl.Parse(strUrl);

		Assert.Equal((strScheme, strUser, strPassword, strHost, strPort, strQuery, strFragment),
			(url.Scheme, url.UserName, url.Password, url.Host, url.Port, url.Query, url.Fragment));
	}

	[Fact]
	public void ConnectUrl_FormatsWhatItParsed()
	{
		// A parsed URL formats back to its text with IPv6 brackets restored; the ignore flags
		// strip the scheme, user and port, leaving only the host. An empty string parses to null,
		// and an unknown scheme maps to UNKNOWN.
		Assert.Equal("ssh://user@example.org:2222/?cmd=ls", IChConnectUrl.Parse("ssh://user@example.org:2222/?cmd=ls").Format());
		Assert.Equal("telnet://[2001:db8::1]:23", IChConnectUrl.Parse("telnet://[2001:db8::1]:23").Format());
		Assert.Equal("ab://Servers/Web:ssh", IChConnectUrl.FormatAsAddressBookUrl("Servers/Web", EnumTcpIpProtocol.SSH));
		Assert.Equal("h", IChConnectUrl.Parse("tcp://user@h:80").Format(bIgnoreScheme: true, bIgnoreUserName: true, bIgnorePort: true));
		Assert.Null(IChConnectUrl.Parse(""));
		Assert.Equal(EnumConnectionType.UNKNOWN, IChUrlScheme.ToConnectionType("gopher://h"));
	}

	[Fact]
	public void SerialSettings_EncodeAndDecode()
	{
		IChSessionTokenProperties_SerialDevice serial = new IChSessionTokenProperties_SerialDevice()
		{
			BaudRate = 115200,
			DataBits = 7,
			Parity = EnumSerialParity.Even,
			StopBits = EnumSerialStopBits.OnePointFive,
			Handshake = EnumSerialHandshake.RequestToSendXOnXOff
		};
		string strEncoded = serial.EncodeSettings();

		IChSessionTokenProperties_SerialDevice decoded = new IChSessionTokenProperties_SerialDevice();
		decoded.DecodeSettings("COM7", strEncoded);

		// The settings encode as baud, data bits, parity, stop bits and handshake, with the
		// combined handshake written as "rtscts+xonxoff".
		Assert.Equal("115200,7,even,1.5,rtscts+xonxoff", strEncoded);
		Assert.Equal(("COM7", 115200u, (ushort)7, EnumSerialParity.Even, EnumSerialStopBits.OnePointFive, EnumSerialHandshake.RequestToSendXOnXOff),
			(decoded.PortName, decoded.BaudRate, decoded.DataBits, decoded.Parity, decoded.StopBits, decoded.Handshake));

		// An unreadable baud rate falls back to 9600 and zero data bits to 8, while the valid
		// parity still applies; the missing stop bits and handshake are reset to One and None, not
		// kept from the previous decode.
		decoded.DecodeSettings("COM1", "bad,0,odd");
		Assert.Equal((9600u, (ushort)8, EnumSerialParity.Odd, EnumSerialStopBits.One, EnumSerialHandshake.None),
			(decoded.BaudRate, decoded.DataBits, decoded.Parity, decoded.StopBits, decoded.Handshake));
	}

	[Fact]
	public void HomeFolder_PathsOfItsFiles()
	{
		string strHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		try
		{
			IChHomeFolderManager HomeFolderManager = new IChHomeFolderManager();
			HomeFolderManager.SetHomeFolder(strHome);

			// Address book names may use '/' or '\' and may end in .tkn and still map to the same
			// file in nested folders; the notes file sits beside the token with .txt.
			string strToken = HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.AddressBook, "Servers/Web");
			Assert.Equal(Path.Combine(strHome, "AddressBook", "Servers", "Web.tkn"), strToken);
			Assert.Equal(strToken, HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.AddressBook, "Servers\\Web.tkn"));
			Assert.Equal(Path.Combine(strHome, "AddressBook", "Servers", "Web.txt"), HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.SessionTokenNotes, "Servers/Web.tkn"));
			Assert.Equal(Path.Combine(strHome, "ConfigurationProfiles", "Default.inx"), HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.ConfigurationProfiles, "Default"));
			Assert.Equal(Path.Combine(strHome, "SSH", "Keys", "id_ed25519"), HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.SSHAuthKeys, "id_ed25519"));
			// The SSH key folder exists after these calls although the test never created it.
			Assert.True(Directory.Exists(HomeFolderManager.DIRPATH_SSHAuthKeys));
			Assert.Equal(Path.Combine(strHome, "Settings", "GlobalSettings.xml"), IChAppHomeFolderManager.GetAbsFilePath_GlobalSettings(strHome));
			// A trailing separator is normalized away, so both spellings of the folder compare
			// equal.
			Assert.Equal(IChAppHomeFolderManager.NormalizeHomeFolderPath(strHome), IChAppHomeFolderManager.NormalizeHomeFolderPath(strHome + Path.DirectorySeparatorChar));
		}
		finally
		{
			Directory.Delete(strHome, true);
		}
	}
}
