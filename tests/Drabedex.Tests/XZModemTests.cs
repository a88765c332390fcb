using System.Diagnostics;
using System.Reflection;
using ValvoVia.Terminal;
using ValvoVia.Text;

namespace Drabedex.Tests;

// X/ZModem transfers against lrzsz (sz, rz, sx, rx): the peer's stdout is fed to the transfer as a terminal would,
// and what the transfer sends goes to the peer's stdin. The Create factories ask for files through dialogs (WPF),
// so the transfers are made with their private Init instead.
public class XZModemTests : IDisposable
{
	private readonly string m_strDir = Directory.CreateTempSubdirectory("xzmodem-").FullName;

	public void Dispose() => Directory.Delete(m_strDir, true);

	private string Dir(string strName) => Directory.CreateDirectory(Path.Combine(m_strDir, strName)).FullName;

	private static T Make<T>(params object[] ARR_objInitArgs) where T : IChXZModemBase, new()
	{
		T XZModem = new();
		// The lookup is by the arguments' runtime types, so they must match Init's parameter types
		// exactly; otherwise the lookup gives null and Invoke throws.
		typeof(T).GetMethod("Init", BindingFlags.NonPublic | BindingFlags.Instance, ARR_objInitArgs.Select(obj => obj.GetType()).ToArray())!
			.Invoke(XZModem, ARR_objInitArgs);
		return XZModem;
	}

	private static byte[] WriteFile(string strPath, int iSize, int iSeed)
	{
		byte[] ARR_btData = new byte[iSize];
		new Random(iSeed).NextBytes(ARR_btData);
		// The first 256 bytes hold each value 0 to 255 once; files shorter than 256 get only the
		// first iSize of them.
		for (int i = 0; i < Math.Min(iSize, 256); i++) ARR_btData[i] = (byte)i;   // every byte value, ZDLE and XON/XOFF among them
		File.WriteAllBytes(strPath, ARR_btData);
		return ARR_btData;
	}

	// Runs the transfer against the peer; when bStartOnPeerOutput, the peer's first output goes to the "screen" and
	// the transfer starts after it, as when the user starts it on seeing the peer's prompt.
	private static (string strLastMsg, int iExitCode) Run(IChXZModemBase XZModem, string strWorkDir, string strExe, string[] ARR_strArgs,
		bool bStartOnPeerOutput = false, Action<Process> OnNewFileInfo = null)
	{
		var psi = new ProcessStartInfo(strExe) { WorkingDirectory = strWorkDir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (string strArg in ARR_strArgs) psi.ArgumentList.Add(strArg);
		using Process peer = Process.Start(psi)!;
		// Stderr is drained so a full pipe can't stall the peer.
		_ = peer.StandardError.ReadToEndAsync();

		Stream STREAM_In = peer.StandardInput.BaseStream;
		var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		XZModem.Completed += (sender, e) => completed.TrySetResult();
		if (OnNewFileInfo != null) XZModem.GotNewFileInfo += (sender, e) => OnNewFileInfo(peer);
		XZModem.Init((ARR_btSend, iOffset, iSize) =>
		{
			// The transfer can send from the test thread (Start) and from the pump thread; the
			// lock keeps writes whole, and Flush hands each one to the peer at once.
			try { lock (STREAM_In) { STREAM_In.Write(ARR_btSend, iOffset, iSize); STREAM_In.Flush(); } }
			catch (IOException) { }   // the peer is gone
		}, CharacterEncoding.CodePage.utf8);

		if (!bStartOnPeerOutput) XZModem.Start();
		var pump = Task.Run(() =>
		{
			byte[] ARR_btBuffer = new byte[8192];
			bool bStarted = !bStartOnPeerOutput;
			int iRead;
			while ((iRead = peer.StandardOutput.BaseStream.Read(ARR_btBuffer, 0, ARR_btBuffer.Length)) > 0)
			{
				// The first read is the peer's prompt: it is dropped, not fed, and only starts the
				// transfer.
				if (!bStarted) { bStarted = true; XZModem.Start(); continue; }
				XZModem.FeedData(ARR_btBuffer, 0, iRead);
			}
		});

		// Order matters: wait for completion, then for the peer to exit (killed after 30 s), which
		// closes stdout and ends the pump, and only then dispose.
		bool bCompleted = completed.Task.Wait(TimeSpan.FromSeconds(90));
		if (!peer.WaitForExit(30000)) peer.Kill(true);
		pump.Wait(10000);
		XZModem.Dispose();

		Assert.True(bCompleted, "the transfer did not complete");
		return (XZModem.GetLastMsg(out _), peer.ExitCode);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void ZModemDownload_TwoFilesFromSz(bool b16BitCrc)
	{
		string strSrc = Dir("src"), strDst = Dir("dst");
		byte[] ARR_btSmall = "hello over zmodem\n"u8.ToArray();
		File.WriteAllBytes(Path.Combine(strSrc, "small.txt"), ARR_btSmall);
		byte[] ARR_btLarge = WriteFile(Path.Combine(strSrc, "large.bin"), 300_000, 1);

		var download = Make<IChZModemDownload>(strDst, false);
		var status = new IChXZModemBase.IChTransferStatus();
		// With -o, sz uses 16-bit CRCs instead of 32-bit.
		var (strMsg, iExitCode) = Run(download, strSrc, "sz", b16BitCrc ? ["-q", "-o", "small.txt", "large.bin"] : ["-q", "small.txt", "large.bin"],
			OnNewFileInfo: _ => { if (status.TOTAL.Count == null) download.TakeStatusSnapshot(status); });

		Assert.Equal(string.Empty, strMsg);
		Assert.Equal(0, iExitCode);
		Assert.Equal(ARR_btSmall, File.ReadAllBytes(Path.Combine(strDst, "small.txt")));
		Assert.Equal(ARR_btLarge, File.ReadAllBytes(Path.Combine(strDst, "large.bin")));
		// The ZFILE's file count and byte count make the totals.
		Assert.Equal(2, status.TOTAL.Count);
		Assert.Equal((ulong)(ARR_btSmall.Length + ARR_btLarge.Length), status.TOTAL.Size);
	}

	[Fact]
	public void ZModemUpload_17ByteAndLargerFileToRz()
	{
		string strSrc = Dir("src"), strDst = Dir("dst");
		// 17 is 0x11, so the ZEOF offset must get through without being taken for flow control.
		byte[] ARR_btSmall = WriteFile(Path.Combine(strSrc, "seventeen.bin"), 17, 2);   // its ZEOF header holds 0x11 (XON)
		byte[] ARR_btLarge = WriteFile(Path.Combine(strSrc, "large.bin"), 1_200_000, 3);

		var upload = IChZModemUpload.Create(true, [Path.Combine(strSrc, "seventeen.bin"), Path.Combine(strSrc, "large.bin")]);
		// rz prints a prompt first; the upload starts only after it.
		var (strMsg, iExitCode) = Run(upload, strDst, "rz", ["-q"], bStartOnPeerOutput: true);

		Assert.Equal(string.Empty, strMsg);
		Assert.Equal(0, iExitCode);
		Assert.Equal(ARR_btSmall, File.ReadAllBytes(Path.Combine(strDst, "seventeen.bin")));
		Assert.Equal(ARR_btLarge, File.ReadAllBytes(Path.Combine(strDst, "large.bin")));
	}

	// XModem pads the last block with SUB (0x1A).
	private static void AssertPadded(byte[] ARR_btExpected, byte[] ARR_btReceived, int iBlockSize)
	{
		Assert.Equal(ARR_btExpected, ARR_btReceived.Take(ARR_btExpected.Length));
		// The length must be a whole number of blocks with less than one block of padding, e.g.
		// 5000 bytes pad to 5120, 120 of them SUB.
		Assert.True(ARR_btReceived.Length % iBlockSize == 0 && ARR_btReceived.Length - ARR_btExpected.Length < iBlockSize);
		Assert.All(ARR_btReceived.Skip(ARR_btExpected.Length), bt => Assert.Equal(0x1A, bt));
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void XModemDownload_FromSx(bool b1K)
	{
		string strSrc = Dir("src"), strDst = Path.Combine(Dir("dst"), "received.bin");
		byte[] ARR_btData = WriteFile(Path.Combine(strSrc, "data.bin"), 5000, 4);

		var download = Make<IChXModemDownload>(strDst);
		var (strMsg, iExitCode) = Run(download, strSrc, "sx", b1K ? ["-q", "-k", "data.bin"] : ["-q", "data.bin"]);

		Assert.Equal(string.Empty, strMsg);
		Assert.Equal(0, iExitCode);
		// 128 is used in both modes; any mix of 128- and 1024-byte blocks meets it.
		AssertPadded(ARR_btData, File.ReadAllBytes(strDst), 128);
		Assert.Equal(b1K ? "1K-CRC" : "CRC", download.TransferMode);
	}

	[Fact]
	public void XModemUpload_ToRx()
	{
		string strSrc = Dir("src"), strDst = Dir("dst");
		byte[] ARR_btData = WriteFile(Path.Combine(strSrc, "data.bin"), 5000, 5);

		var upload = Make<IChXModemUpload>(Path.Combine(strSrc, "data.bin"), true);
		// -c makes rx ask for CRC mode.
		var (strMsg, iExitCode) = Run(upload, strDst, "rx", ["-q", "-c", "received.bin"], bStartOnPeerOutput: true);

		Assert.Equal(string.Empty, strMsg);
		Assert.Equal(0, iExitCode);
		AssertPadded(ARR_btData, File.ReadAllBytes(Path.Combine(strDst, "received.bin")), 1024);
	}

	// Replies read together each count, and an EOT the receiver NAKs is sent again (the sent blocks are watched directly).
	[Fact]
	public void XModemUpload_EveryReplyByteCounts_NakedEotIsSentAgain()
	{
		string strFile = Path.Combine(Dir("src"), "data.bin");
		WriteFile(strFile, 3000, 6);   // three 1K blocks
		var upload = Make<IChXModemUpload>(strFile, true);
		List<string> LIST_strSent = new();
		// STX (2) starts a 1K block, recorded with its sequence number; anything else is recorded
		// as the hex of its first byte.
		upload.Init((ARR_btSend, iOffset, iSize) => LIST_strSent.Add(ARR_btSend[iOffset] == 2 ? $"block {ARR_btSend[iOffset + 1]}" : $"{ARR_btSend[iOffset]:X2}"), CharacterEncoding.CodePage.utf8);
		bool bCompleted = false;
		upload.Completed += (sender, e) => bCompleted = true;

		upload.Start();
		// Start has already sent block 1; these two ACKs in one read release blocks 2 and 3.
		upload.FeedData([0x06, 0x06], 0, 2);
		// The ACK for block 3 brings the EOT; the NAK right after it in the same read makes it
		// sent again.
		upload.FeedData([0x06, 0x15], 0, 2);
		Assert.False(bCompleted);
		upload.FeedData([0x06], 0, 1);

		Assert.Equal(new[] { "block 1", "block 2", "block 3", "04", "04" }, LIST_strSent);
		Assert.True(bCompleted);
		Assert.Equal(string.Empty, upload.GetLastMsg(out _));
	}

	// The peer cannot open the file it was asked to send and cancels: the transfer ends with that error.
	[Theory]
	[InlineData("sx")]
	[InlineData("sz")]
	public void PeerCancels_TransferEndsWithItsError(string strPeer)
	{
		string strDst = Dir("dst");
		IChXZModemBase download = strPeer == "sx" ? Make<IChXModemDownload>(Path.Combine(strDst, "received.bin")) : Make<IChZModemDownload>(strDst, false);

		// missing.bin does not exist, so the peer cancels.
		var (strMsg, iExitCode) = Run(download, strDst, strPeer, ["-q", "missing.bin"]);

		Assert.Equal("File transfer cancelled by the remote peer.", strMsg);
		Assert.NotEqual(0, iExitCode);
	}

	// A block that fails its check is NAKed and taken when sent again; a block sent again after its ACK was lost is
	// ACKed again; a block with a further byte in its read, or in two reads, is taken.
	[Fact]
	public void XModemDownload_BadBlocksNakedAndTakenAgain_RepeatedBlockAckedAgain()
	{
		string strDst = Path.Combine(Dir("dst"), "received.bin");
		var download = Make<IChXModemDownload>(strDst);
		List<string> LIST_strSent = new();
		download.Init((ARR_btSend, iOffset, iSize) => LIST_strSent.AddRange(ARR_btSend.Skip(iOffset).Take(iSize).Select(bt => $"{bt:X2}")), CharacterEncoding.CodePage.utf8);
		bool bCompleted = false;
		download.Completed += (sender, e) => bCompleted = true;
		static byte[] Block(byte btSeq, byte btFill)
		{
			// SOH, sequence number, its complement, 128 data bytes and two CRC bytes: 133 bytes.
			byte[] ARR_btBlock = [1, btSeq, (byte)~btSeq, .. Enumerable.Repeat(btFill, 128), 0, 0];
			ushort wCrc = 0;
			// CRC-16 with polynomial 0x1021 and start value 0 over bytes 3 to 130, stored high
			// byte first at 131 and 132.
			for (int i = 3; i < 131; i++) { wCrc ^= (ushort)(ARR_btBlock[i] << 8); for (int j = 0; j < 8; j++) wCrc = (ushort)((wCrc & 0x8000) != 0 ? (wCrc << 1) ^ 0x1021 : wCrc << 1); }
			ARR_btBlock[131] = (byte)(wCrc >> 8); ARR_btBlock[132] = (byte)wCrc;
			return ARR_btBlock;
		}
		void Feed(byte[] ARR_btData) => download.FeedData(ARR_btData, 0, ARR_btData.Length);

		// Start sends 'C' (0x43), asking for CRC mode.
		download.Start();                                  // C
		byte[] ARR_btBadCrc = Block(1, 0x41); ARR_btBadCrc[132] ^= 1;
		Feed(ARR_btBadCrc);                                // NAK
		Feed(Block(1, 0x41));                              // ACK
		Feed(Block(1, 0x41));                              // sent again (its ACK lost): ACK
		// The complement no longer matches the sequence number.
		byte[] ARR_btBadNumber = Block(2, 0x42); ARR_btBadNumber[2] ^= 0x10;
		Feed(ARR_btBadNumber);                             // NAK
		// The trailing 0x15 must not be taken as part of the next block.
		Feed([.. Block(2, 0x42), 0x15]);                   // read with a further byte: ACK
		Feed(Block(3, 0x43)[..40]); Feed(Block(3, 0x43)[40..]);   // in two reads: ACK
		// The first EOT is NAKed and only a repeated one is ACKed.
		Feed([4]); Feed([4]);                              // NAK, ACK
		download.Dispose();

		Assert.Equal(new[] { "43", "15", "06", "06", "15", "06", "06", "15", "06" }, LIST_strSent);
		Assert.True(bCompleted);
		// Each block is written once, so the repeated block 1 adds nothing.
		Assert.Equal([.. Enumerable.Repeat((byte)0x41, 128), .. Enumerable.Repeat((byte)0x42, 128), .. Enumerable.Repeat((byte)0x43, 128)], File.ReadAllBytes(strDst));
	}
}
