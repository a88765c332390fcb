using ValvoVia.Terminal;

namespace Drabedex.Tests;

// The bookkeeping of one SFTP/SCP download: the local file is cut to what came and gets the remote file's time.
public class FileTransferStatusTests
{
	[Fact]
	public void Download_ShortFileIsCutAndStampedAndReported()
	{
		string strDir = Directory.CreateTempSubdirectory("transfer-").FullName;
		try
		{
			// A 20-byte older file is in the way; the download must cut it to the 4 bytes that
			// came.
			File.WriteAllBytes(Path.Combine(strDir, "f.bin"), new byte[20]);
			var status = new IChFileTransferStatus();
			status.Init_DOWNLOAD("f.bin", 10, strDir);
			status.FileModifiedTime = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.FromHours(9));
			status.LocalFileStream.Write([1, 2, 3, 4]);
			status.TransferredBytes = 4;

			status.EndUpdate(true);

			Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(Path.Combine(strDir, "f.bin")));
			// 03:04:05 at +09:00 is 18:04:05 UTC the day before.
			Assert.Equal(new DateTime(2024, 1, 1, 18, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(strDir, "f.bin")));
			Assert.Equal("File size is smaller than expected.", status.ErrorMsg);
			Assert.True(status.IsTransferCompleted);
		}
		finally
		{
			Directory.Delete(strDir, true);
		}
	}

	// The last write fails when the file is closed (a full disk): the download reports it.
	[Fact]
	public void Download_LastWriteFailing_IsReported()
	{
		var status = new IChFileTransferStatus();
		// /dev/full on Linux opens but fails every write with "No space left on device".
		status.Init_DOWNLOAD("full", 4, "/dev");
		status.LocalFileStream.Write([1, 2, 3, 4]);   // held in the stream's buffer until it is closed
		status.TransferredBytes = 4;
		status.EndUpdate(true);
		Assert.Contains("No space left", status.ErrorMsg);
	}
}
