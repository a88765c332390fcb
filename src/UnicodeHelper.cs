/*
 * Wraps kernel32 code-page functions for listing, naming and converting text. GetCodePageIdList
 * passes the ID of each installed code page to a callback, and GetCodePageNames builds a list of
 * display names from it using GetCodePageName. GetCodePageFromName reads the leading digits back
 * out of such a name. StringToMultiByteArray and MultiByteArrayToString each call the native
 * converter twice: first with no buffer to get the required size, then to fill a buffer of that
 * size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ValvoVia
{
	/// <summary>
	///  Unicode conversion utilities for native library imports.
	/// </summary>
	public static class UnicodeHelper
	{
		#region COMPACTFRAMEWORK PLATFORM INVOKE SUPPORT METHODS.

		/// <summary>
		/// The native function calls the delegate once per code page with its ID as a decimal
		/// string; returning false from the delegate ends the enumeration early.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool EnumSystemCodePagesW(EnumCodePagesProcCallback lpCodePageEnumProc, uint dwFlags);
		// Callback definition for function EnumCodePagesProc:
		private delegate bool EnumCodePagesProcCallback([MarshalAs(UnmanagedType.LPWStr)] string lpCodePageString);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool GetCPInfoExW(uint CodePage, uint dwFlags, out CPINFOEXW lpCPInfoEx);
		// Structure definition for CPInfo :
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct CPINFOEXW
		{
			public uint MaxCharSize;
			/// <summary>
			/// SizeConst must match the native structure layout, because these arrays sit inline in
			/// the struct rather than behind pointers.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DEFAULTCHAR)]
			public byte[] DefaultChar;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_LEADBYTES)]
			public byte[] LeadBytes;
			public Char UnicodeDefaultChar;
			public uint CodePage;
			/// <summary>
			/// With CharSet.Unicode this is an inline buffer of MAX_PATH wide characters, which the
			/// marshaller turns into a string ending at its terminator.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
			public string CodePageName;
		}

		[DllImport("kernel32.dll")]
		public static extern bool IsValidCodePage(
			uint CodePage
		);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern int WideCharToMultiByte(
			uint CodePage,
			uint dwFlags,
			[MarshalAs(UnmanagedType.LPWStr)] string lpWideCharStr,
			int cchWideChar,
			[Out] byte[] lpMultiByteStr,
			int cbMultiByte,
			IntPtr lpDefaultChar,
			int[] lpUsedDefaultChar
		);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern unsafe int MultiByteToWideChar(
			uint CodePage,
			uint dwFlags,
			byte* lpMultiByteStr,
			int cbMultiByte,
			[Out] Char* lpWideCharStr,
			int cchWideChar
		);

		// Constants used with kernel32.dll functions:
		private const uint CP_INSTALLED = 0x1;					// installed code page IDs
		private const uint CP_SUPPORTED = 0x2;					// supported code page IDs
		private const int MAX_DEFAULTCHAR = 2;					// single or double byte
		private const int MAX_LEADBYTES = 12;					// 5 ranges, 2 bytes ea., 0 term.
		private const int MAX_PATH = 260;

		#endregion

		/// <summary>
		/// IsDBCS searches this table with Array.BinarySearch, so the IDs must stay in ascending
		/// order; an ID added out of order may not be found.
		/// </summary>
		private static readonly uint[] ARR_uDBCS_CodePageIds =
				new uint[] { 932u, 936u, 949u, 950u, 1361u, 10001u, 10002u, 10003u, 10008u, 20000u, 20001u, 20002u,
						20003u, 20004u, 20005u, 20290u, 20833u, 20932u, 20936u, 20949u, 50930u, 50933u, 50935u,
						50936u, 50939u, 51932u, 51936u, 51949u, 51950u, 54936u };


		public static List<string> GetCodePageNames()
		{
			List<string> LIST_CodePageNames = new List<string>();

			// The callback always returns true, so no installed code page stops the enumeration
			// early.
			GetCodePageIdList((uint uCodePageId) => {
				LIST_CodePageNames.Add(GetCodePageName(uCodePageId));
				return true;
			});

			return LIST_CodePageNames;
		}


		public static void GetCodePageIdList(Func<uint, bool> NewItemCallback)
		{
			EnumSystemCodePagesW((string StrCodePageId) => {
				int iCodePageId = StringToValueHelper.ToInt(StrCodePageId, 0);
				// Strings that do not convert to a positive ID are skipped, but returning true
				// keeps the enumeration going.
				if (iCodePageId > 0)
				{
					return NewItemCallback((uint)iCodePageId);
				}

				return true;
			}, CP_INSTALLED);
		}


		public static string GetCodePageName(uint uCodePageId)
		{
			CPINFOEXW cpInfoEx;
			if (GetCPInfoExW(uCodePageId, 0, out cpInfoEx))
			{
				return cpInfoEx.CodePageName;
			}

			// Fallback when no info is available, e.g. 1234 gives "1234  (CP-1234)" because {0,-5}
			// pads the ID to five characters.
			return FormatCodePageName(uCodePageId, $"CP-{uCodePageId}");
		}


		public static string FormatCodePageName(uint uCodePageId, string strDisplayName)
		{
			return string.Format("{0,-5} ({1})", uCodePageId, strDisplayName);
		}


		public static uint GetCodePageFromName(string strDisplayText)
		{
			int iDigit = 0;

			if (!string.IsNullOrEmpty(strDisplayText))
			{
				// Pull out the digits at the beginning of the string:
				while (iDigit < strDisplayText.Length && strDisplayText[iDigit] >= '0' && strDisplayText[iDigit] <= '9') { iDigit++; }
			}
			else
			{
				return 0;
			}

			// This reverses FormatCodePageName, e.g. "65001 (UTF-8)" yields 65001; text without
			// leading digits passes an empty string with default 0.
			return (uint)StringToValueHelper.ToInt(strDisplayText.Substring(0, iDigit), 0); // Convert to number.
		}


		public static byte[] StringToMultiByteArray(uint uCodePageId, string strText)
		{
			if (!string.IsNullOrEmpty(strText))
			{
				// A null buffer with size 0 asks only for the number of bytes the encoded text
				// needs.
				int iReqEncodedCount = WideCharToMultiByte(uCodePageId, 0, strText, strText.Length, null, 0, IntPtr.Zero, null);
				if (iReqEncodedCount > 0)
				{
					byte[] ARR_btText = new byte[iReqEncodedCount];
					if (WideCharToMultiByte(uCodePageId, 0, strText, strText.Length, ARR_btText, ARR_btText.Length, IntPtr.Zero, null) > 0)
					{
						return ARR_btText;
					}
				}
			}

			// Empty input and failure of either call both return an empty array, not null.
			return Array.Empty<byte>();
		}


		public static unsafe string MultiByteArrayToString(uint uCodePageId, byte[] ARR_btSourceText, int iOffset, int iLength)
		{
			// Returning early here avoids taking the address of an element when no bytes are to be
			// read.
			if (iLength == 0)
			{
				return string.Empty;
			}

			fixed (byte* pArray = &ARR_btSourceText[iOffset]) // byte array
			{
				int iRequestCount = MultiByteToWideChar(uCodePageId, 0, pArray, iLength, null, 0);
				if (iRequestCount > 0)
				{
					fixed (char* pDest = new char[iRequestCount]) // preallocate character array... (:/)
					{
						if (MultiByteToWideChar(uCodePageId, 0, pArray, iLength, pDest, iRequestCount) > 0)
						{
							// The character buffer is pinned only inside this block, so the string
							// is built from it before the pin is released.
							return new string(pDest, 0, iRequestCount);
						}
					}
				}
			}

			return string.Empty;
		}


		public static bool IsDBCS(uint uCodePageId)
		{
			// Double-Byte Character Set?
			return (Array.BinarySearch(ARR_uDBCS_CodePageIds, uCodePageId) >= 0);
		}
	}
}
