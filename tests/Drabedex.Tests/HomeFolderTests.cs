/*
 * Each test gets a fresh temporary home folder with its own manager built on it, and Dispose
 * deletes the folder with everything in it. The tests cover listing files by extension in natural
 * order and a sorted name list kept by insert, replace and delete. They also cover Windows
 * device-name detection, a download folder saved to the settings file and cached in memory, and
 * the recent-session list read back from disk.
 */
using ValvoVia.Terminal.Session;
using static ValvoVia.Terminal.Session.IChHomeFolderManager;

namespace Drabedex.Tests;

// The application's home folder: file lists, sorted lists, reserved names, common folders, recent sessions. Its
// Create/Rename/Clone/Delete (the IChFileTask_* classes) carry the layout Grid and cannot run without WPF.
public class HomeFolderTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own folder and sees no
	/// other test's files.
	/// </summary>
	private readonly string m_strHome = Directory.CreateTempSubdirectory("drabedex-home-").FullName;
	private readonly IChAppHomeFolderManager m_HomeFolderManager;

	public HomeFolderTests() => m_HomeFolderManager = new IChAppHomeFolderManager(m_strHome);

	public void Dispose() => Directory.Delete(m_strHome, true);

	[Fact]
	public void GetFiles_ListOwnExtensionOnly_InNaturalOrder()
	{
		// Only names with the profile extension come back, without it; notes.txt and the bare
		// ".inx" with an empty name are left out, and "Profile 2" sorts before "Profile 10" by
		// number.
		foreach (string strName in new[] { "Profile 10.inx", "Profile 2.inx", "notes.txt", ".inx" })
			File.WriteAllText(Path.Combine(m_HomeFolderManager.DIRPATH_ConfigurationProfiles, strName), "");
		// The .pub files are left out of the key list, so only the two private key names come
		// back, sorted.
		foreach (string strName in new[] { "id_rsa", "id_rsa.pub", "id_ed25519", "id_ed25519.pub" })
			File.WriteAllText(Path.Combine(m_HomeFolderManager.DIRPATH_SSHAuthKeys, strName), "");

		// Seeded with a stale entry to show the call clears the list before filling it.
		List<string> LIST_Profiles = ["stale"];
		m_HomeFolderManager.GetFiles_ConfigurationProfile(LIST_Profiles);
		Assert.Equal(["Profile 2", "Profile 10"], LIST_Profiles);

		List<string> LIST_Keys = [];
		m_HomeFolderManager.GetFiles_SSHAuthKey(LIST_Keys);
		Assert.Equal(["id_ed25519", "id_rsa"], LIST_Keys);

		// In the callback form, returning false stops the walk, so exactly one callback runs
		// although two keys exist.
		int iCalls = 0;
		m_HomeFolderManager.GetFiles_SSHAuthKey((strFileName, state) => ++iCalls < 0, 0);
		Assert.Equal(1, iCalls);
	}

	[Fact]
	public void SortedList_InsertReplaceDelete()
	{
		List<string> LIST_Names = [];
		// The second "b" is not added again, and "a2" sorts before "a10".
		foreach (string strName in new[] { "b", "a10", "a2", "b" })
			IChAppHomeFolderManager.SortedList_INSERT(LIST_Names, strName);
		Assert.Equal(["a2", "a10", "b"], LIST_Names);

		// Replacing puts the new name in its sorted place ("a3" before "a10"), and deleting a name
		// not in the list changes nothing.
		IChAppHomeFolderManager.SortedList_REPLACE(LIST_Names, "b", "a3");
		IChAppHomeFolderManager.SortedList_DELETE(LIST_Names, "missing");
		IChAppHomeFolderManager.SortedList_DELETE(LIST_Names, "a2");
		Assert.Equal(["a3", "a10"], LIST_Names);
	}

	[Fact]
	public void IsReservedFileName_WindowsDeviceNames()
	{
		// A device name counts with any extension, with trailing spaces and in any case; longer
		// names such as "console" or "com10" do not.
		Assert.True(IChAppHomeFolderManager.IsReservedFileName("CON"));
		Assert.True(IChAppHomeFolderManager.IsReservedFileName("nul.tkn"));
		Assert.True(IChAppHomeFolderManager.IsReservedFileName("Com1 "));
		Assert.False(IChAppHomeFolderManager.IsReservedFileName("console"));
		Assert.False(IChAppHomeFolderManager.IsReservedFileName("com10"));
	}

	[Fact]
	public void DownloadFolder_SavedInHomeFolder_CachedUntilCleared()
	{
		Assert.Equal(ValvoVia.SharedUtil.GetDefaultDownloadsPath(), m_HomeFolderManager.GetCommonFolderPath_DOWNLOAD());

		// A second manager on the same folder reads the path back, so it was written to the
		// settings file, not only kept in memory.
		m_HomeFolderManager.SaveCommonFolderPath_DOWNLOAD("/data/incoming");
		Assert.Equal("/data/incoming", new IChAppHomeFolderManager(m_strHome).GetCommonFolderPath_DOWNLOAD());

		// With the file gone this manager still answers from its cache until ClearCachedSettings
		// drops it.
		File.Delete(m_HomeFolderManager.GetAbsFilePath(EnumHomeFolder.Settings, "CommonFolders.xml"));
		Assert.Equal("/data/incoming", m_HomeFolderManager.GetCommonFolderPath_DOWNLOAD());
		m_HomeFolderManager.ClearCachedSettings();
		Assert.Equal(ValvoVia.SharedUtil.GetDefaultDownloadsPath(), m_HomeFolderManager.GetCommonFolderPath_DOWNLOAD());
	}

	[Fact]
	public void RecentSessionList_SavedNewestFirstAndReadBack()
	{
		m_HomeFolderManager.RefreshRecentSessionList();
		Assert.Empty(m_HomeFolderManager.RecentSessionList);

		// Adding a session already in the list moves it to the front instead of listing it twice;
		// each entry splits into its scheme and the text after "://".
		m_HomeFolderManager.AddRecentSession("ssh://alice@example.org:2222");
		m_HomeFolderManager.AddRecentSession("ab://Servers/Mail");
		m_HomeFolderManager.AddRecentSession("ssh://alice@example.org:2222");
		m_HomeFolderManager.RefreshRecentSessionList();
		Assert.Equal([("ssh", "alice@example.org:2222"), ("ab", "Servers/Mail")],
			m_HomeFolderManager.RecentSessionList.Select(item => (item.UrlScheme, item.ToString())));
	}
}
