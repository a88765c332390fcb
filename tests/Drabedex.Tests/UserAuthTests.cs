/*
 * Builds SSH user-authentication requests and prompts without a connection, then checks them. Sent
 * packets are read back through a fresh IChStreamInPacket, and passphrase checks use ed25519 key
 * files that ssh-keygen writes into a temporary folder. The password method is followed through an
 * immediate request, a prompt, and a refused password change.
 */
using ValvoVia;
using ValvoVia.Sockets.SSH2;

namespace Drabedex.Tests;

// User-authentication requests as RFC 4252 lays them out: password, and publickey signed with a key file.
public class UserAuthTests : IDisposable
{
	private readonly string m_strDir = Directory.CreateTempSubdirectory("drabedex-userauth-").FullName;

	public void Dispose() => Directory.Delete(m_strDir, true);

	/// <summary>
	/// Streams a whole built packet into a receiver with default protocol settings, asserts that it
	/// is complete, and leaves it ready for reads.
	/// </summary>
	private static IChStreamInPacket Sent(IChPacket packet)
	{
		IChStreamInPacket received = new IChStreamInPacket(new IChProtocolSettings());
		byte[] ARR_btRaw = packet.GetRawData(out int iSize);
		Assert.True(received.StreamIn(ARR_btRaw, 0, iSize, out _));
		return received;
	}

	[Fact]
	public void Password_RequestLayout()
	{
		IChUserAuth_password password = new IChUserAuth_password() { FirstTryPassword = "s3cret" };
		password.SetUserName("alice");
		IChPacket packet = new IChPacket(new IChProtocolSettings());

		// With FirstTryPassword set, Start writes the request at once and needs no prompts.
		Assert.True(password.Start(out IChUserInputPrompts prompts, packet));
		Assert.Null(prompts);

		IChStreamInPacket request = Sent(packet);
		Assert.Equal(SSH2Protocol.MSG_USERAUTH_REQUEST, request.read_BYTE());
		// The request fields are the user, the service, the method name, a false flag for a plain
		// password rather than a change, and the password itself.
		Assert.Equal(("alice", "ssh-connection", "password", false, "s3cret"),
			(request.read_STRING_ASCII(), request.read_STRING_ASCII(), request.read_STRING_ASCII(), request.read_BOOL(), request.read_STRING_ASCII()));

		// Without a password to try, it asks for one.
		IChUserAuth_password asking = new IChUserAuth_password();
		Assert.True(asking.Start(out prompts, new IChPacket(new IChProtocolSettings())));
		Assert.True(Assert.Single(prompts.Prompts).IsPassphrase);
	}

	// Signing takes a WPF Window (security keys ask through it), so the signed request itself is not built here.
	[Fact]
	public void PublicKey_PassphraseAskedAndChecked()
	{
		string strKey = Path.Combine(m_strDir, "id_ed25519");
		KeyFileTests.SshKeygen("-q", "-t", "ed25519", "-N", "open sesame", "-f", strKey);

		IChUserAuth_publickey publickey = new IChUserAuth_publickey();
		publickey.SetUserName("bob");
		Assert.False(publickey.SetPrivateKeyFile(m_strDir, "<none>"));
		Assert.False(publickey.SetPrivateKeyFile(m_strDir, "missing"));
		Assert.True(publickey.SetPrivateKeyFile(m_strDir, "id_ed25519"));

		IChPacket packet = new IChPacket(new IChProtocolSettings());
		// The key has a passphrase, so Start asks for it and writes nothing to the packet yet.
		Assert.True(publickey.Start(out IChUserInputPrompts prompts, packet));
		Assert.True(Assert.Single(prompts.Prompts).IsPassphrase);
		Assert.True(packet.IsEmpty());

		// A wrong passphrase returns false with a retry prompt whose message mentions the failure,
		// and skip stays unset. The right passphrase returns true, and null input returns false
		// with skip set.
		Assert.False(publickey.CheckUserInputForReply(["wrong"], out _, out IChUserInputPrompts retry, out bool bSkip));
		Assert.False(bSkip);
		Assert.Contains("failed", retry.Message);
		Assert.True(publickey.CheckUserInputForReply(["open sesame"], out _, out _, out _));
		Assert.False(publickey.CheckUserInputForReply(null, out _, out _, out bSkip));
		Assert.True(bSkip);
	}

	// A .pub file beside the key that can't be read: the passphrase is still asked for.
	[Fact]
	public void PublicKey_UnreadablePubFile_PassphraseStillAsked()
	{
		string strKey = Path.Combine(m_strDir, "id_ed25519");
		KeyFileTests.SshKeygen("-q", "-t", "ed25519", "-N", "open sesame", "-f", strKey);
		File.WriteAllText(strKey + ".pub", "---- BEGIN SSH2 PUBLIC KEY ----\n");
		IChUserAuth_publickey publickey = new IChUserAuth_publickey();
		publickey.SetUserName("bob");
		Assert.True(publickey.SetPrivateKeyFile(m_strDir, "id_ed25519"));
		Assert.True(publickey.Start(out IChUserInputPrompts prompts, new IChPacket(new IChProtocolSettings())));
		// The prompt then carries no host key blob.
		Assert.Null(Assert.Single(prompts.Prompts).HostKeyBlob);
	}

	// The server asks for a new password, then refuses the change: a plain password can be tried again.
	[Fact]
	public void Password_RetryAfterRefusedChange()
	{
		IChUserAuth_password password = new IChUserAuth_password();
		password.SetUserName("alice");
		IChPacket changeReq = new IChPacket(new IChProtocolSettings());
		changeReq.WriteStart(SshMessageCodes.SSH_MSG_USERAUTH_PASSWD_CHANGEREQ);
		changeReq.append_STRING_UTF8("Password expired");
		changeReq.append_STRING(null);
		changeReq.WriteEnd();
		IChStreamInPacket rcvd = Sent(changeReq);
		// The message id is read off first because Process is given the id separately.
		rcvd.read_BYTE();
		// A change request yields two prompts, one for the old password and one for the new.
		Assert.True(password.Process(SshMessageCodes.SSH_MSG_USERAUTH_PASSWD_CHANGEREQ, rcvd, null, out IChUserInputPrompts prompts));
		Assert.Equal(2, prompts.Prompts.Count);
		Assert.True(password.SendReply(["old", "new"], new IChPacket(new IChProtocolSettings())));
		// After a failure that comes with no packet, one prompt for a plain password comes back,
		// and a one-answer reply is accepted.
		Assert.True(password.Process(SshMessageCodes.SSH_MSG_USERAUTH_FAILURE, null, null, out prompts));
		Assert.Single(prompts.Prompts);
		Assert.True(password.SendReply(["again"], new IChPacket(new IChProtocolSettings())));
	}
}
