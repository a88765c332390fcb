/*
 * Runs the SSH key and host-key code against files made by the ssh-keygen tool, which must be on
 * the path; each test instance gets its own temporary folder, which Dispose removes. Key pairs of
 * three types are loaded with and without a passphrase and saved again in a form ssh-keygen reads.
 * Key files in PEM format or with a mismatched type are refused. A known_hosts file is written,
 * searched, hashed by ssh-keygen and rewritten. The login agent caches a key and a password,
 * answers lookups, and its protocol messages are packed and unpacked.
 */
using System.Diagnostics;
using ValvoVia.Sockets.SSH2;

namespace Drabedex.Tests;

// Key files, known hosts and the login agent's cache, against ssh-keygen (openssh-client) as the real peer.
public class KeyFileTests : IDisposable
{
	private readonly string m_strDir = Directory.CreateTempSubdirectory("drabedex-keys-").FullName;

	public void Dispose() => Directory.Delete(m_strDir, true);

	/// <summary>
	/// Each argument is passed separately, so a passphrase with spaces needs no quoting; it returns
	/// standard output, and a non-zero exit fails the test with the tool's error text.
	/// </summary>
	internal static string SshKeygen(params string[] ARR_strArgs)
	{
		ProcessStartInfo psi = new ProcessStartInfo("ssh-keygen") { RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (string strArg in ARR_strArgs)
			psi.ArgumentList.Add(strArg);
		using Process proc = Process.Start(psi);
		string strOut = proc.StandardOutput.ReadToEnd();
		string strErr = proc.StandardError.ReadToEnd();
		proc.WaitForExit();
		Assert.True(proc.ExitCode == 0, $"ssh-keygen {string.Join(' ', ARR_strArgs)}: {strErr}");
		return strOut;
	}

	// A key pair written by ssh-keygen; returns the private key's path.
	private string NewSshKeygenKey(string strName, string strType, string strBits, string strPassphrase)
	{
		string strPath = Path.Combine(m_strDir, strName);
		// -q silences prompts, -N sets the passphrase (empty for none) and -C sets the comment, so
		// every key made here carries the comment "<name> comment" that later asserts compare
		// against.
		SshKeygen("-q", "-t", strType, "-b", strBits, "-N", strPassphrase, "-C", $"{strName} comment", "-f", strPath);
		return strPath;
	}

	[Theory]
	[InlineData("ed25519", "256", IChPublicKeyAlgorithm.EnumType.Ed25519, 256)]
	[InlineData("ecdsa", "256", IChPublicKeyAlgorithm.EnumType.ECDSA, 256)]
	[InlineData("rsa", "2048", IChPublicKeyAlgorithm.EnumType.RSA, 2048)]
	public async Task SshKeygenKeys_LoadWithTheirPublicKey_WrongPassphraseRefused(string strType, string strBits, IChPublicKeyAlgorithm.EnumType enKeyType, int iKeySizeInBits)
	{
		// Each type is made once unencrypted and once encrypted; the passphrase length goes into
		// the file name (0 or 13), so the two key files do not overwrite each other.
		foreach (string strPassphrase in new[] { "", "correct horse" })
		{
			string strPath = NewSshKeygenKey($"{strType}-{strPassphrase.Length}", strType, strBits, strPassphrase);
			IChPublicKeyFile PublicKey = IChPublicKeyFile.Load(strPath + ".pub");

			Assert.Equal((enKeyType, iKeySizeInBits, $"{strType}-{strPassphrase.Length} comment"), (PublicKey.KeyType, PublicKey.KeySizeInBits, PublicKey.Comment));

			using IChPrivateKeyFile PrivateKey = await IChPrivateKeyFile.LoadAsync(strPath, strPassphrase);
			Assert.NotNull(PrivateKey);
			// The private key yields the same public-key blob as its .pub file, which ties the two
			// files together.
			Assert.Equal(PublicKey.GetAsBlob(), PrivateKey.GetPublicKeyBlob());
			Assert.Equal((PublicKey.SSHKeyIdent, iKeySizeInBits), (PrivateKey.SSHKeyIdent, PrivateKey.KeySizeInBits));

			// For an encrypted key, both a wrong passphrase and loading with no passphrase give
			// null rather than an exception.
			if (strPassphrase.Length > 0)
			{
				Assert.Null(await IChPrivateKeyFile.LoadAsync(strPath, "wrong horse"));
				Assert.Null(IChPrivateKeyFile.Load(strPath));
			}
		}
	}

	[Theory]
	[InlineData("ed25519", "256")]
	[InlineData("ecdsa", "256")]
	[InlineData("rsa", "2048")]
	public async Task SavedKey_NewPassphrase_ReadBySshKeygen(string strType, string strBits)
	{
		string strPath = NewSshKeygenKey(strType, strType, strBits, "");
		string strSavedPath = strPath + "-saved";
		using IChPrivateKeyFile PrivateKey = await IChPrivateKeyFile.LoadAsync(strPath, null);

		PrivateKey.SaveToFile_PRIVATE(strSavedPath, "new passphrase", false);
		PrivateKey.SaveToFile_PUBLIC(strSavedPath + ".pub", "saved comment");

		// ssh-keygen -y prints the key type, the key and the private file's comment (kept from the loaded key).
		string strPublicLine = File.ReadAllText(strPath + ".pub").Trim();
		// ssh-keygen -y decrypts the saved file with the new passphrase and prints a line equal to
		// the original .pub, so the format and the kept comment both match; the saved .pub file
		// instead carries the comment passed to SaveToFile_PUBLIC.
		Assert.Equal(strPublicLine, SshKeygen("-y", "-P", "new passphrase", "-f", strSavedPath).Trim());
		Assert.Equal(strPublicLine.Replace($"{strType} comment", "saved comment"), File.ReadAllText(strSavedPath + ".pub").Trim());

		using IChPrivateKeyFile Reloaded = await IChPrivateKeyFile.LoadAsync(strSavedPath, "new passphrase");
		Assert.Equal(PrivateKey.GetPublicKeyBlob(), Reloaded?.GetPublicKeyBlob());
		// An empty passphrase on the encrypted file gives null.
		Assert.Null(await IChPrivateKeyFile.LoadAsync(strSavedPath, ""));

		// Saved again without a passphrase: unencrypted, as ssh-keygen reads it without one.
		Reloaded.SaveToFile_PRIVATE(strSavedPath, "", false);
		Assert.Equal(strPublicLine, SshKeygen("-y", "-P", "", "-f", strSavedPath).Trim());
		// With the last argument true the save throws IOException because the file already exists,
		// while the same call with false overwrote it.
		Assert.Throws<IOException>(() => Reloaded.SaveToFile_PRIVATE(strSavedPath, "", true));
	}

	[Fact]
	public async Task KeyFiles_NotInOpenSSHFormat_AreRefused()
	{
		string strPath = NewSshKeygenKey("rsa-pem", "rsa", "2048", "");
		string strPublicLine = File.ReadAllText(strPath + ".pub");
		// -p with -m PEM rewrites the private key in place in the PEM format, which LoadAsync
		// refuses with NotSupportedException rather than returning null.
		SshKeygen("-q", "-p", "-m", "PEM", "-N", "", "-f", strPath);  // the older "BEGIN RSA PRIVATE KEY" format

		await Assert.ThrowsAsync<NotSupportedException>(() => IChPrivateKeyFile.LoadAsync(strPath, ""));
		// The type name on the line no longer matches the type inside the blob, so loading the
		// .pub throws InvalidDataException.
		File.WriteAllText(strPath + ".pub", strPublicLine.Replace("ssh-rsa ", "ssh-ed25519 "));
		Assert.Throws<InvalidDataException>(() => IChPublicKeyFile.Load(strPath + ".pub"));
		// The blob holds only a type name: a big-endian length of 3 followed by "foo", a type
		// Create does not know, so it returns null.
		Assert.Null(IChPublicKeyFile.Create(new byte[] { 0, 0, 0, 3, (byte)'f', (byte)'o', (byte)'o' }, null));
	}

	[Fact]
	public void KnownHosts_AddFindReplaceDelete()
	{
		string strKnownHosts = Path.Combine(m_strDir, "known_hosts");
		byte[] ARR_btKey_1 = IChPublicKeyFile.Load(NewSshKeygenKey("host1", "ed25519", "256", "") + ".pub").GetAsBlob();
		byte[] ARR_btKey_2 = IChPublicKeyFile.Load(NewSshKeygenKey("host2", "ed25519", "256", "") + ".pub").GetAsBlob();
		byte[] ARR_btKey_Ecdsa = IChPublicKeyFile.Load(NewSshKeygenKey("host3", "ecdsa", "256", "") + ".pub").GetAsBlob();

		// A known_hosts file that does not exist yet reports Unknown rather than failing.
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Unknown, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 22, ARR_btKey_1));
		// The host is added in mixed case and later found in lower case; the port-2222 key is
		// stored as a separate entry from the port-22 one.
		IChKnownHosts.AddHostKey(strKnownHosts, "Example.org", 22, ARR_btKey_1);
		IChKnownHosts.AddHostKey(strKnownHosts, "example.org", 2222, ARR_btKey_2);

		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Match, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 22, ARR_btKey_1));
		// The same host and port with another key of the same type is Changed, while a key of
		// another type is Unknown, so the status is judged per key type.
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Changed, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 22, ARR_btKey_2));
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Unknown, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 22, ARR_btKey_Ecdsa));
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Match, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 2222, ARR_btKey_2));
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Unknown, IChKnownHosts.FindHostKey(strKnownHosts, "other.example.org", 22, ARR_btKey_1));
		// ssh-keygen finds what was added, and what it hashes (-H) is still found.
		Assert.Contains("example.org ssh-ed25519", SshKeygen("-F", "example.org", "-f", strKnownHosts));
		// ssh-keygen -F lists the non-default port in its bracketed [host]:port form, which shows
		// the file uses the line format that ssh-keygen reads.
		Assert.Contains("[example.org]:2222 ssh-ed25519", SshKeygen("-F", "[example.org]:2222", "-f", strKnownHosts));
		// -H rewrites the file with hashed host names, and the lookup still matches the port-2222
		// entry afterwards.
		SshKeygen("-q", "-H", "-f", strKnownHosts);
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Match, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 2222, ARR_btKey_2));
		// Per these asserts, a hashed line gives a value and a plain line gives null.
		Assert.NotNull(IChKnownHosts.RawLineToBigInteger(File.ReadAllLines(strKnownHosts)[0]));
		Assert.Null(IChKnownHosts.RawLineToBigInteger($"example.org ssh-ed25519 {Convert.ToBase64String(ARR_btKey_1)}"));

		// "Replace saved host key": the new key is known, the old one counts as changed.
		IChKnownHosts.AddHostKey(strKnownHosts, "example.org", 22, ARR_btKey_2);
		// Adding a new key for the port-22 entry replaces its old key: the new key matches and the
		// old one now reads as Changed.
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Match, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 22, ARR_btKey_2));
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Changed, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 22, ARR_btKey_1));

		// The manager pane's list and delete: load the lines, drop one, save the rest.
		List<(string strRawLine, string strHost, int iPort, string strKeyType, int iKeyLength, string strFingerprint)> LIST_Lines = new();
		// The callback gets each line's raw text, host, port, key type, key length and fingerprint
		// plus the state object, and returns true to go on; after the replace two lines remain,
		// with the port-22 line last.
		IChKnownHosts.LoadKnownHostList(strKnownHosts, (strRawLine, strHost, iPort, strKeyType, iKeyLength, strFingerprint, LIST) =>
		{
			LIST.Add((strRawLine, strHost, iPort, strKeyType, iKeyLength, strFingerprint));
			return true;
		}, LIST_Lines);
		Assert.Equal(2, LIST_Lines.Count);
		Assert.Equal(("example.org", 22, "ssh-ed25519", 256), (LIST_Lines[1].strHost, LIST_Lines[1].iPort, LIST_Lines[1].strKeyType, LIST_Lines[1].iKeyLength));
		// The fingerprint matches the one ssh-keygen -l prints after the bit count for the same
		// key.
		Assert.StartsWith($"256 {LIST_Lines[1].strFingerprint} ", SshKeygen("-l", "-f", Path.Combine(m_strDir, "host2.pub")));

		// Writing back all lines but the first deletes the port-2222 entry and leaves the port-22
		// entry matching.
		IChKnownHosts.SaveKnownHostList(strKnownHosts, LIST_Lines.Skip(1), ITEM => ITEM.strRawLine);
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Unknown, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 2222, ARR_btKey_2));
		Assert.Equal(IChKnownHosts.EnumHostKeyStatus.Match, IChKnownHosts.FindHostKey(strKnownHosts, "example.org", 22, ARR_btKey_2));
	}

	[Fact]
	public async Task LoginAgent_CachesWhileEnabled_AndOffersItsKeysForForwarding()
	{
		IChLoginAgent Agent = new IChLoginAgent();
		IChPrivateKeyFile PrivateKey = await IChPrivateKeyFile.LoadAsync(NewSshKeygenKey("agent", "ed25519", "256", ""), "");
		byte[] ARR_btBlob = PrivateKey.GetPublicKeyBlob();
		IChLoginAgent.IChCachedItem ITEM_key = new IChLoginAgent.IChCachedItem("ssh-ed25519", ARR_btBlob, PrivateKey, "agent comment", "agent");
		IChLoginAgent.IChCachedItem ITEM_password = new IChLoginAgent.IChCachedItem("ssh-password", new byte[] { 1, 2, 3 }, new List<string> { "secret" });

		// A new agent is disabled: CanAdd and Add both fail until IsEnabled is set.
		Assert.False(Agent.Query(IChLoginAgent.EnumQueryCommand.CanAdd, null));
		Assert.False(Agent.Query(IChLoginAgent.EnumQueryCommand.Add, ITEM_key));
		Agent.IsEnabled = true;
		Assert.True(Agent.Query(IChLoginAgent.EnumQueryCommand.Add, ITEM_key) && Agent.Add(ITEM_password, false));

		// A Find item carries only the type and the blob; on a hit the agent sets its AuthData to
		// the cached private key instance itself.
		IChLoginAgent.IChCachedItem ITEM_find = new IChLoginAgent.IChCachedItem("ssh-ed25519", ARR_btBlob);
		Assert.True(Agent.Query(IChLoginAgent.EnumQueryCommand.Find, ITEM_find));
		Assert.Same(PrivateKey, ITEM_find.AuthData);
		// The password entry is matched by its whole blob, so one differing byte misses.
		Assert.False(Agent.Query(IChLoginAgent.EnumQueryCommand.Find, new IChLoginAgent.IChCachedItem("ssh-password", new byte[] { 1, 2, 4 })));

		// SSH_AGENT_IDENTITIES_ANSWER: length, type 12, one key (blob, comment); passwords are not offered.
		IChLoginAgent.IChCachedItem ITEM_list = new IChLoginAgent.IChCachedItem(string.Empty, Array.Empty<byte>(), authData: null, null, null);
		Assert.True(Agent.Query(IChLoginAgent.EnumQueryCommand.GetSSHPublicKeyBlobs, ITEM_list));
		Assert.True(SSHAgentHelper.PackBlob_IDENTITIES_ANSWER(ITEM_list.AuthData as IChPublicKeyBlobList, out byte[] ARR_btAnswer, out int iLength));
		ValvoVia.IChBlobReader reader = new ValvoVia.IChBlobReader(ARR_btAnswer[..iLength]);
		// The answer starts with a length counting the bytes after it (iLength minus 4), then
		// message type 12 and a key count of 1, then each key's blob and comment as
		// length-prefixed strings.
		Assert.Equal(((uint)iLength - 4, (byte)12, 1u), (reader.read_UINT32(), reader.read_BYTE(), reader.read_UINT32()));
		Assert.Equal(ARR_btBlob, reader.read_STRING());
		Assert.Equal("agent comment"u8.ToArray(), reader.read_STRING());

		// SSH_AGENTC_SIGN_REQUEST (after its type byte): key blob, data, flags; a cut-off request is refused.
		ValvoVia.IChBlobWriter writer = new ValvoVia.IChBlobWriter();
		writer.write_STRING(ARR_btBlob);
		writer.write_STRING("challenge"u8.ToArray());
		writer.write_UINT32(4);
		byte[] ARR_btRequest = writer.Detach();
		// The blob and the challenge come back as Source, Offset and Length views into the data,
		// and the flags come back as a number.
		Assert.True(SSHAgentHelper.UnpackBlob_SIGN_REQUEST(ARR_btRequest, 0, ARR_btRequest.Length, out var PublicKeyBlob, out var Challenge, out uint uFlags));
		Assert.Equal(ARR_btBlob, PublicKeyBlob.Source.AsSpan(PublicKeyBlob.Offset, PublicKeyBlob.Length).ToArray());
		Assert.Equal("challenge"u8.ToArray(), Challenge.Source.AsSpan(Challenge.Offset, Challenge.Length).ToArray());
		Assert.Equal(4u, uFlags);
		// One byte short, the flags field is incomplete and unpacking fails.
		Assert.False(SSHAgentHelper.UnpackBlob_SIGN_REQUEST(ARR_btRequest, 0, ARR_btRequest.Length - 1, out _, out _, out _));

		// After Delete the same Find misses.
		Assert.True(Agent.Delete(ITEM_find, false));
		Assert.False(Agent.Query(IChLoginAgent.EnumQueryCommand.Find, ITEM_find));
	}
}
