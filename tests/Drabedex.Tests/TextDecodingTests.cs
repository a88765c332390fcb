using ValvoVia.Text;

namespace Drabedex.Tests;

// IChWideTextBuffer: text that arrives in pieces, through UnicodeHelper and the kernel32 replacement (stubs/kernel32).
public class TextDecodingTests
{
	[Fact]
	public void Utf8_CharacterSplitAcrossTwoReads_IsKeptUntilComplete()
	{
		IChWideTextBuffer buffer = new IChWideTextBuffer(CharacterEncoding.CodePage.utf8);
		byte[] ARR_btText = { 0x41, 0xED, 0x95, 0x9C, 0xEA, 0xB8, 0x80 }; // "A한글"

		// Five bytes end in the first two of the three-byte "글", so they are held back and the
		// buffer is not empty.
		Assert.Equal("A한", buffer.Convert(ARR_btText, 0, 5));
		Assert.False(buffer.IsEmpty());
		Assert.Equal("글", buffer.Convert(ARR_btText, 5, 2));
		Assert.True(buffer.IsEmpty());
	}

	[Fact]
	public void ShiftJis_LeadByteAtTheEnd_WaitsForItsTrailByte()
	{
		IChWideTextBuffer buffer = new IChWideTextBuffer((CharacterEncoding.CodePage)932);
		byte[] ARR_btText = { 0x93, 0xFA, 0x96, 0x7B }; // "日本" in Shift-JIS

		// 0x93 0xFA make "日"; the lead byte 0x96 alone gives nothing and is kept until 0x7B
		// completes "本".
		Assert.Equal("日", buffer.Convert(ARR_btText, 0, 3));
		Assert.Equal("本", buffer.Convert(ARR_btText, 3, 1));
	}

	[Fact]
	public void CodePage_NotKnown_FallsBackToRawBytes()
	{
		IChWideTextBuffer buffer = new IChWideTextBuffer((CharacterEncoding.CodePage)12345);

		// An unknown code page maps each byte to the char of the same value, so 0xE9 becomes
		// U+00E9.
		Assert.Equal("A\u00e9", buffer.Convert(new byte[] { 0x41, 0xE9 }, 0, 2));
	}

	[Fact]
	public void Gb18030_FourByteCharacterSplitAfterItsSecondByte_IsKeptWhole()
	{
		IChWideTextBuffer buffer = new IChWideTextBuffer((CharacterEncoding.CodePage)54936);
		byte[] ARR_btText = { 0x41, 0x81, 0x30, 0x84, 0x36 }; // "A¥" in GB18030
		// The three bytes 0x81 0x30 0x84 are held, not taken as a shorter character, until 0x36
		// completes the four-byte "¥".
		Assert.Equal("A", buffer.Convert(ARR_btText, 0, 4));
		Assert.Equal("¥", buffer.Convert(ARR_btText, 4, 1));
	}

	// The terminal flushes before a control character: an incomplete character comes out once, and nothing stays.
	[Fact]
	public void Utf8_FlushWithIncompleteCharacter_GivesOneReplacementAndEmpties()
	{
		IChWideTextBuffer buffer = new IChWideTextBuffer(CharacterEncoding.CodePage.utf8);
		Assert.Equal("A", buffer.Convert(new byte[] { 0x41, 0xE3, 0x81 }, 0, 3));
		// The held 0xE3 0x81 give one U+FFFD, not one per byte.
		Assert.Equal("\uFFFD", buffer.Flush());
		Assert.True(buffer.IsEmpty());
	}

	// An empty file printed in a single-byte code page.
	[Fact]
	public void SingleByteCodePage_EmptyInput_GivesEmptyText()
	{
		IChWideTextBuffer buffer = new IChWideTextBuffer((CharacterEncoding.CodePage)1251);
		// A zero count gives empty text, not an error.
		Assert.Equal(string.Empty, buffer.Convert(Array.Empty<byte>(), 0, 0));
	}
}
