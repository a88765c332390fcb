/*
 * Runs a capture object made from settings through one fixed session (start message, received
 * bytes, screen text, newline, close, dispose) and checks the file it leaves in a temporary
 * folder. It covers raw and text-only modes with overwrite and append, and it also saves the
 * settings to XML and loads them back.
 */
using ValvoVia.Terminal;

namespace Drabedex.Tests;

// Session data capture as IChTerminal feeds it: the received bytes (raw) or the text written to the screen (text only).
public class SessionDataCaptureTests : IDisposable
{
	private readonly string m_strDir = Directory.CreateTempSubdirectory("capture-").FullName;

	public void Dispose() => Directory.Delete(m_strDir, true);

	/// <summary>
	/// FeedData gets the array from index 1, so the escape byte is dropped. The handler is attached
	/// only after OnSessionClosed, yet the path must be captured by the time Dispose returns.
	/// </summary>
	private static string Feed(IChSessionDataCapture capture)
	{
		capture.OnSessionStarted("Connected to host");
		capture.FeedData([0x1B, (byte)'[', (byte)'m', (byte)'a', 0xE3, 0x81, 0x82], 1, 7);
		capture.FeedText("ma\u3042");
		capture.FeedNewLine();
		capture.OnSessionClosed();

		string strClosed = null;
		capture.FileClosed += (sender, e) => strClosed = e.TextFeedback;
		capture.Dispose();
		return strClosed;
	}

	[Fact]
	public void RawData_KeepsTheReceivedBytesOnly()
	{
		var settings = new IChSessionDataCapture.IChSettings { FolderPath = m_strDir, FileName = "raw.log", CaptureMode = IChSessionDataCapture.EnumCaptureMode.RawData, FileWriteMode = IChSessionDataCapture.EnumFileWriteMode.Overwrite };
		// The old text must be gone afterwards, so Overwrite truncates the file; neither the start
		// message nor the screen text reaches a raw file.
		File.WriteAllText(Path.Combine(m_strDir, "raw.log"), "old");

		Assert.Equal(Path.Combine(m_strDir, "raw.log"), Feed(IChSessionDataCapture.Create(settings)));
		Assert.Equal(new byte[] { (byte)'[', (byte)'m', (byte)'a', 0xE3, 0x81, 0x82 }, File.ReadAllBytes(Path.Combine(m_strDir, "raw.log")));
	}

	[Fact]
	public void TextOnly_AppendsTheScreenTextAndLines()
	{
		var settings = new IChSessionDataCapture.IChSettings { FolderPath = m_strDir, FileName = "text.log", CaptureMode = IChSessionDataCapture.EnumCaptureMode.TextOnly, FileWriteMode = IChSessionDataCapture.EnumFileWriteMode.Append };
		// Append keeps the old line, and the FeedData bytes leave no trace in a text-only file.
		File.WriteAllText(Path.Combine(m_strDir, "text.log"), "old" + Environment.NewLine);

		Feed(IChSessionDataCapture.Create(settings));
		Assert.Equal($"old{Environment.NewLine}Connected to host{Environment.NewLine}ma\u3042{Environment.NewLine}", File.ReadAllText(Path.Combine(m_strDir, "text.log")));
	}

	// The file name is made afresh from the format for each host unless it is to be remembered.
	[Fact]
	public void Settings_FileNameRememberedOrMadeFromTheFormat()
	{
		string strSettingsFile = Path.Combine(m_strDir, "settings.xml");
		var settings = new IChSessionDataCapture.IChSettings { FolderPath = m_strDir, FileName = "kept.log", AutoFileNameFormat = "{host}.log", CaptureMode = IChSessionDataCapture.EnumCaptureMode.RawData };
		settings.Save(strSettingsFile, "DrabedexGlobalSettings");

		var loaded = new IChSessionDataCapture.IChSettings();
		loaded.Load(strSettingsFile, "my:host", "DrabedexGlobalSettings");
		// The colon in my:host becomes an underscore when {host} is filled in, giving my_host.log.
		Assert.Equal(("my_host.log", m_strDir, IChSessionDataCapture.EnumCaptureMode.RawData, false), (loaded.FileName, loaded.FolderPath, loaded.CaptureMode, loaded.IsModified));

		settings.RememberFileName = true;
		settings.Save(strSettingsFile, "DrabedexGlobalSettings");
		loaded.Load(strSettingsFile, "other", "DrabedexGlobalSettings");
		Assert.Equal("kept.log", loaded.FileName);
	}
}
