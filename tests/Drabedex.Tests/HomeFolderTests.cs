using Windows.Storage;
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;
using static ValvoVia.Terminal.Session.IChHomeFolderManager;

namespace Drabedex.Tests;

// The application's home folder. Its Create/Rename/Clone/Delete calls all carry the layout Grid (the file tasks show
// their progress and errors on it), so they cannot run here: the address-book test goes through the WPF-free core the
// IChFileTask_* classes rest on (the folder root and relative path the manager hands them, the storage calls they make
// with their collision options, the .txt notes sidecar named as they name it).
public class HomeFolderTests : IDisposable
{
	private readonly string m_strHome = Directory.CreateTempSubdirectory("drabedex-home-").FullName;
	private readonly IChAppHomeFolderManager m_HomeFolderManager;

	public HomeFolderTests() => m_HomeFolderManager = new IChAppHomeFolderManager(m_strHome);

	public void Dispose() => Directory.Delete(m_strHome, true);

	private string AbsAddressBookPath(string strTreePath) => Path.Combine(m_HomeFolderManager.GetAbsFolderPath(EnumHomeFolder.AddressBook), IChAppHomeFolderManager.ToLocalPath(strTreePath));

	[Fact]
	public async Task AddressBookEntry_CreateRenameCloneDelete_WithNotesSidecar()
	{
		// CREATE (folder): at the address book's root, a relative folder path of "" as the tree hands it for no selection
		StorageFolder root = await StorageFolder.GetFolderFromPathAsync(AbsAddressBookPath(""));
		Assert.Equal("Servers", (await root.CreateFolderAsync("Servers", CreationCollisionOption.GenerateUniqueName)).Name);

		IChSessionToken token = new IChSessionToken() { FilePath = "Servers/Web", ConnectionType = EnumConnectionType.TcpIp };
		token.TCPIP.RemoteAddress = "example.org";
		token.Save(m_HomeFolderManager);
		token.SaveNotes("rack 4", m_HomeFolderManager);

		// tree paths come joined with '\' (IChFileTreeItem.FullNamePath): they must name the entry on this platform too
		StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(AbsAddressBookPath(@"Servers"));
		Assert.True(File.Exists(AbsAddressBookPath(@"Servers\Web.tkn")));

		// CREATE: a taken name gets a unique one, for files and folders alike (in the selected folder)
		Assert.Equal("Web (2).tkn", (await folder.CreateFileAsync("Web.tkn", CreationCollisionOption.GenerateUniqueName)).Name);
		Assert.Equal("New folder", (await folder.CreateFolderAsync("New folder", CreationCollisionOption.GenerateUniqueName)).Name);
		Assert.Equal("New folder (2)", (await folder.CreateFolderAsync("New folder", CreationCollisionOption.GenerateUniqueName)).Name);

		// RENAME: to a taken name fails; else the entry and its notes move to the new name
		string strRelTarget = IChAppHomeFolderManager.ToLocalPath(@"Servers\Web.tkn");
		StorageFile entry = await StorageFile.GetFileFromPathAsync(AbsAddressBookPath(strRelTarget));
		await Assert.ThrowsAsync<IOException>(async () => await entry.RenameAsync("Web (2).tkn", NameCollisionOption.FailIfExists));
		await entry.RenameAsync("Mail" + ".tkn", NameCollisionOption.FailIfExists);
		StorageFile notes = await StorageFile.GetFileFromPathAsync(AbsAddressBookPath(ValvoVia.SharedUtil.AlterFileNameExt(strRelTarget, ".txt")));
		await notes.RenameAsync(ValvoVia.SharedUtil.AlterFileNameExt(entry.Name, null) + ".txt", NameCollisionOption.FailIfExists);

		IChSessionToken renamed = new IChSessionToken();
		renamed.Load("Servers/Mail", m_HomeFolderManager);
		Assert.Equal(("example.org", "rack 4"), (renamed.TCPIP.RemoteAddress, renamed.LoadNotes(m_HomeFolderManager)));
		Assert.False(File.Exists(AbsAddressBookPath(@"Servers\Web.txt")));

		// CLONE: a copy under a unique name next to it, its notes copied to the matching name
		StorageFile clone = await entry.CopyAsync(folder, entry.Name, NameCollisionOption.GenerateUniqueName);
		await notes.CopyAsync(folder, ValvoVia.SharedUtil.AlterFileNameExt(clone.Name, ".txt"), NameCollisionOption.FailIfExists);
		Assert.Equal("Mail (2).tkn", clone.Name);
		Assert.Equal("rack 4", IChSessionToken.LoadNotes("Servers/Mail (2)", m_HomeFolderManager));

		// DELETE: an entry with its notes, then the folder with all in it
		await clone.DeleteAsync(StorageDeleteOption.PermanentDelete);
		await (await StorageFile.GetFileFromPathAsync(AbsAddressBookPath(@"Servers\Mail (2).txt"))).DeleteAsync(StorageDeleteOption.PermanentDelete);
		Assert.Equal(["Mail.tkn", "Mail.txt", "Web (2).tkn"], Directory.GetFiles(folder.Path).Select(Path.GetFileName).Order());
		await folder.DeleteAsync(StorageDeleteOption.PermanentDelete);
		Assert.Empty(Directory.EnumerateFileSystemEntries(m_HomeFolderManager.DIRPATH_AddressBook));
	}

	[Fact]
	public void GetFiles_ListOwnExtensionOnly_InNaturalOrder()
	{
		foreach (string strName in new[] { "Profile 10.inx", "Profile 2.inx", "notes.txt", ".inx" })
			File.WriteAllText(Path.Combine(m_HomeFolderManager.DIRPATH_ConfigurationProfiles, strName), "");
		foreach (string strName in new[] { "id_rsa", "id_rsa.pub", "id_ed25519", "id_ed25519.pub" })
			File.WriteAllText(Path.Combine(m_HomeFolderManager.DIRPATH_SSHAuthKeys, strName), "");

		List<string> LIST_Profiles = ["stale"];
		m_HomeFolderManager.GetFiles_ConfigurationProfile(LIST_Profiles);
		Assert.Equal(["Profile 2", "Profile 10"], LIST_Profiles);

		List<string> LIST_Keys = [];
		m_HomeFolderManager.GetFiles_SSHAuthKey(LIST_Keys);
		Assert.Equal(["id_ed25519", "id_rsa"], LIST_Keys);

		int iCalls = 0;
		m_HomeFolderManager.GetFiles_SSHAuthKey((strFileName, state) => ++iCalls < 0, 0);
		Assert.Equal(1, iCalls);
	}

	[Fact]
	public void SortedList_InsertReplaceDelete()
	{
		List<string> LIST_Names = [];
		foreach (string strName in new[] { "b", "a10", "a2", "b" })
			IChAppHomeFolderManager.SortedList_INSERT(LIST_Names, strName);
		Assert.Equal(["a2", "a10", "b"], LIST_Names);

		IChAppHomeFolderManager.SortedList_REPLACE(LIST_Names, "b", "a3");
		IChAppHomeFolderManager.SortedList_DELETE(LIST_Names, "missing");
		IChAppHomeFolderManager.SortedList_DELETE(LIST_Names, "a2");
		Assert.Equal(["a3", "a10"], LIST_Names);
	}

	[Fact]
	public void IsReservedFileName_WindowsDeviceNames()
	{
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

		m_HomeFolderManager.SaveCommonFolderPath_DOWNLOAD("/data/incoming");
		Assert.Equal("/data/incoming", new IChAppHomeFolderManager(m_strHome).GetCommonFolderPath_DOWNLOAD());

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

		m_HomeFolderManager.AddRecentSession("ssh://alice@example.org:2222");
		m_HomeFolderManager.AddRecentSession("ab://Servers/Mail");
		m_HomeFolderManager.AddRecentSession("ssh://alice@example.org:2222");
		m_HomeFolderManager.RefreshRecentSessionList();
		Assert.Equal([("ssh", "alice@example.org:2222"), ("ab", "Servers/Mail")],
			m_HomeFolderManager.RecentSessionList.Select(item => (item.UrlScheme, item.ToString())));
	}
}
