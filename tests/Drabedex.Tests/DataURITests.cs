using System.Text;
using ValvoVia;
using ValvoVia.Text;

namespace Drabedex.Tests;

// A pass-through print job sent as a data: URI, decoded piece by piece into its file.
public class DataURITests
{
	[Fact]
	public void Base64Job_SplitAnywhere_DecodesIntoTheFile()
	{
		IChDataURI dataUri = IChDataURI.ParseHeader("data:application/pdf;filename=report%201.pdf;base64", CharacterEncoding.CodePage.utf8);
		byte[] ARR_btBody = Encoding.ASCII.GetBytes("SGVsbG8s\r\nIHByaW50ZXI");
		MemoryStream stream = new MemoryStream();

		// Cut after 5 characters, inside a base64 group; the CRLF in the body is skipped.
		dataUri.Consume(stream, ARR_btBody, 0, 5);
		// The last argument is an end position: 5 to 21 is the rest of the 21-byte body.
		dataUri.Consume(stream, ARR_btBody, 5, ARR_btBody.Length);
		dataUri.Flush(stream);

		Assert.Equal("application/pdf", dataUri.ContentType);
		Assert.Equal("report 1.pdf", dataUri.GetFileName());
		Assert.Equal("Hello, printer", Encoding.ASCII.GetString(stream.ToArray()));
	}

	[Fact]
	public void UrlEncodedJob_AndHeadersThatAreNotDataURIs()
	{
		IChDataURI dataUri = IChDataURI.ParseHeader("data:", CharacterEncoding.CodePage.utf8);
		byte[] ARR_btBody = Encoding.ASCII.GetBytes("a%20b%2");
		MemoryStream stream = new MemoryStream();

		dataUri.Consume(stream, ARR_btBody, 0, ARR_btBody.Length);
		// The escape "%2" cut at the end of the first piece is finished by this one: "%21" gives
		// "!".
		dataUri.Consume(stream, Encoding.ASCII.GetBytes("1"), 0, 1);

		// A bare "data:" defaults to text/plain, named with .txt.
		Assert.Equal("text/plain", dataUri.ContentType);
		Assert.EndsWith(".txt", dataUri.GetFileName());
		Assert.Equal("a b!", Encoding.ASCII.GetString(stream.ToArray()));
		Assert.Null(IChDataURI.ParseHeader("http://host/file", CharacterEncoding.CodePage.utf8));
		Assert.True(IChDataURI.IsDataURI(new Uri("data:,x")));
	}

	// The print manager asks the captured text's code page (IChLocalPrintFileSource.GetFileContentType): a direct
	// print job gets CodePage.none, which must count as not known yet so that the file is inspected as here.
	[Fact]
	public void CapturedTextJob_Utf16WithoutBom_IsToldFromUtf8()
	{
		string strAbsFilePath = Path.GetTempFileName();
		try
		{
			File.WriteAllBytes(strAbsFilePath, Encoding.Unicode.GetBytes("Total: 12 €\r\n"));
			using (Stream fs = File.OpenRead(strAbsFilePath))
			{
				SharedUtil.DetectUnicode16(fs, out bool? bIsBigEndian);
				Assert.False(bIsBigEndian);
			}
			File.WriteAllBytes(strAbsFilePath, Encoding.UTF8.GetBytes("Total: 12 € ÄÖÜ\r\n"));
			using (Stream fs = File.OpenRead(strAbsFilePath))
			{
				SharedUtil.DetectUnicode16(fs, out bool? bIsBigEndian);
				// UTF-8, even with non-ASCII letters, gives null: not UTF-16.
				Assert.Null(bIsBigEndian);
			}
			Assert.Equal(CharacterEncoding.CodePage.unknown, CharacterEncoding.CodePage.none);
		}
		finally
		{
			File.Delete(strAbsFilePath);
		}
	}
}
