using System;
using System.Text;

namespace ValvoVia.Text
{
	public static class CharacterEncoding
	{
		public enum CodePage
		{
			none = 0,
			unknown = none, // not set yet: found out from the text
			us_ascii_dos = 437,
			central_european = 1250,
			western_european = 1252,
			utf8 = 65001
		}

		public delegate string ConvertHandler(byte[] ARR_btSrc, int iOffset, int iSize);

		static CharacterEncoding()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		// One char per byte: the bytes as they came.
		public static string GetAsUnicodeString_RAW(byte[] ARR_btSrc, int iOffset, int iSize) =>
			iSize <= 0 ? string.Empty : Encoding.Latin1.GetString(ARR_btSrc, iOffset, iSize);

		public static string GetAsUnicodeString_CP437(byte[] ARR_btSrc, int iOffset, int iSize) =>
			iSize <= 0 ? string.Empty : Encoding.GetEncoding(437).GetString(ARR_btSrc, iOffset, iSize);

		public static string GetAsUnicodeString_Win1250(byte[] ARR_btSrc, int iOffset, int iSize) =>
			iSize <= 0 ? string.Empty : Encoding.GetEncoding(1250).GetString(ARR_btSrc, iOffset, iSize);

		public static string GetAsUnicodeString_Win1252(byte[] ARR_btSrc, int iOffset, int iSize) =>
			iSize <= 0 ? string.Empty : Encoding.GetEncoding(1252).GetString(ARR_btSrc, iOffset, iSize);

		public static byte[] GetAsByteArray(this string strText, CodePage enCodePage)
		{
			if (string.IsNullOrEmpty(strText))
				return Array.Empty<byte>();

			if (enCodePage == CodePage.utf8)
				return Encoding.UTF8.GetBytes(strText);

			if (UnicodeHelper.IsValidCodePage((uint)enCodePage))
				return UnicodeHelper.StringToMultiByteArray((uint)enCodePage, strText);

			return Encoding.Latin1.GetBytes(strText);
		}

		// Encodes into the caller's buffer, growing it when it is too small; returns the byte count.
		public static int GetAsByteArray(string strText, CodePage enCodePage, ref byte[] ARR_btBuffer)
		{
			byte[] ARR_btEncoded = strText.GetAsByteArray(enCodePage);
			if (ARR_btBuffer == null || ARR_btBuffer.Length < ARR_btEncoded.Length)
				ARR_btBuffer = new byte[ARR_btEncoded.Length];

			Buffer.BlockCopy(ARR_btEncoded, 0, ARR_btBuffer, 0, ARR_btEncoded.Length);
			return ARR_btEncoded.Length;
		}

		// Columns taken on the terminal grid by the character at iIdx (2 for East Asian wide characters);
		// iWideCharLen gets the count of extra UTF-16 units it spans (1 for a surrogate pair).
		public static int GetWideCharWidthAt(string strText, int iTextLen, int iIdx, out int iWideCharLen)
		{
			int iCodePoint = strText[iIdx];
			iWideCharLen = 0;
			if (char.IsHighSurrogate(strText[iIdx]) && iIdx + 1 < iTextLen && char.IsLowSurrogate(strText[iIdx + 1]))
			{
				iCodePoint = char.ConvertToUtf32(strText[iIdx], strText[iIdx + 1]);
				iWideCharLen = 1;
			}

			return IsWideCodePoint(iCodePoint) ? 2 : 1;
		}

		private static bool IsWideCodePoint(int iCodePoint) =>
			(iCodePoint >= 0x1100 && iCodePoint <= 0x115F)
			|| (iCodePoint >= 0x2E80 && iCodePoint <= 0xA4CF && iCodePoint != 0x303F)
			|| (iCodePoint >= 0xAC00 && iCodePoint <= 0xD7A3)
			|| (iCodePoint >= 0xF900 && iCodePoint <= 0xFAFF)
			|| (iCodePoint >= 0xFE30 && iCodePoint <= 0xFE4F)
			|| (iCodePoint >= 0xFF00 && iCodePoint <= 0xFF60)
			|| (iCodePoint >= 0xFFE0 && iCodePoint <= 0xFFE6)
			|| (iCodePoint >= 0x1F300 && iCodePoint <= 0x1F64F)
			|| (iCodePoint >= 0x1F900 && iCodePoint <= 0x1F9FF)
			|| (iCodePoint >= 0x20000 && iCodePoint <= 0x3FFFD);
	}
}
