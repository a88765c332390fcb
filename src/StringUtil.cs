using System;
using System.Collections.Generic;
#if !COMPACTFRAMEWORK
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Text;

using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
#else
using System.Text;
#endif				// ! COMPACTFRAMEWORK



namespace ValvoVia
{
	// String extensions class:
	internal static class StringUtil
	{
		private const char _CONST_CtrlChar_CR = '\r';
		private const char _CONST_CtrlChar_LF = '\n';


		// Character repeater - Returns a string of given length containing the repeated character
		// Example:
		//
		// char charToRepeat = ' ';
		// string strOut = charToRepeat.Repeat( iTimesRepeated );
		public static string Repeat(this char chRepeat, int iCount)
		{
			return new string(chRepeat, iCount);
		}


		public static void AppendWithSeparator(ref string strTarget, string strAppend, string strSeparator = " • ")
		{
			if (!string.IsNullOrEmpty(strAppend))
			{
				if (!string.IsNullOrEmpty(strTarget))
				{
					strTarget += strSeparator;
				}

				strTarget += strAppend;
			}
		}


		public static string NoNull(this string strThis)
		{
			return (strThis ?? string.Empty);
		}


		public static string NoEmpty(this string strThis, string strIfNullOrEmpty)
		{
			if (!string.IsNullOrEmpty(strThis))
			{
				return strThis;
			}

			return strIfNullOrEmpty;
		}


		public static string FindFirstMatchingName(string strPrefNames_SELECT, string strPrefNames_AVAIL, char chSepChar)
		{
			string[] ARR_strSelected = strPrefNames_SELECT.Split(chSepChar);
			string[] ARR_strAvail = strPrefNames_AVAIL.Split(chSepChar);

			for (int iSelect = 0; iSelect < ARR_strSelected.Length; iSelect++)
			{
				for (int iAvail = 0; iAvail < ARR_strAvail.Length; iAvail++)
				{
					if (ARR_strSelected[iSelect].CompareTo(ARR_strAvail[iAvail]) == 0)
					{
						return ARR_strSelected[iSelect];
					}
				}
			}

			return null;
		}


		public static string DecodeBackslashEscapedString(string strSource)
		{
			// Forces a backslash to be treated as the escape char
			// and special sequences with \x to be used for HEX values:

			if (!string.IsNullOrEmpty(strSource))
			{
				// using StringBuilder for better performance.
				StringBuilder sbOut = new StringBuilder();
				int iIdx, iPrevFoundIdx = 0;
				char value;

				while ((iIdx = strSource.IndexOf('\\', iPrevFoundIdx)) >= 0 && (iIdx + 1) < strSource.Length)
				{
					if (iIdx > iPrevFoundIdx)
					{
						sbOut.Append(strSource.Substring(iPrevFoundIdx, iIdx - iPrevFoundIdx));
					}

					iIdx++;

					switch (strSource[iIdx])
					{
						case '\\':
							sbOut.Append('\\');
							break;
						case 'b':
							sbOut.Append('\b');
							break;
						case 'r':
							sbOut.Append('\r');
							break;
						case 'n':
							sbOut.Append('\n');
							break;
						case 't':
							sbOut.Append('\t');
							break;
						case 'e':
							sbOut.Append((char)0x1B);
							break;
						case 'x':
							// \x## is a special case.
							// We need to decode this hex character.
							iIdx++;

							if (iIdx + 2 <= strSource.Length && ByteUtil.HexToChar(strSource[iIdx], strSource[iIdx + 1], out value))
							{
								sbOut.Append(value);
							}

							iIdx++;

							break;

						default:
							// Unrecognized Backslash Escape!
							sbOut.Append("\\" + strSource[iIdx]);
							break;
					}

					iPrevFoundIdx = Math.Min(iIdx + 1, strSource.Length);
				}

				if (iPrevFoundIdx > 0)
				{
					if (iPrevFoundIdx < strSource.Length)
					{
						sbOut.Append(strSource.Substring(iPrevFoundIdx));
					}

					return sbOut.ToString();
				}
			}

			return strSource;
		}


		public static int NaturalStringComparer(string strItem_1, string strItem_2)
		{
			// Tracks index in each string:
			int iIdx_1, iIdx_2, iLen_1, iLen_2, iSortResult, iValueEndIdx_1, iValueEndIdx_2;
			iIdx_1 = iIdx_2 = 0;

			StringComparer comparer = StringComparer.CurrentCultureIgnoreCase;

			// Both cannot be null:
			if (strItem_1 == null)
			{
				strItem_1 = string.Empty;
			}

			if (strItem_2 == null)
			{
				strItem_2 = string.Empty;
			}

			iLen_1 = strItem_1.Length;
			iLen_2 = strItem_2.Length;

			while (iIdx_1 < iLen_1 && iIdx_2 < iLen_2)
			{
				// Only numeric values (zeros or higher) are the only characters
				// supported in value comparison:
				if (char.IsDigit(strItem_1[iIdx_1]) && char.IsDigit(strItem_2[iIdx_2]))
				{
					iValueEndIdx_1 = iIdx_1 + 1;

					while (iValueEndIdx_1 < iLen_1 && char.IsDigit(strItem_1[iValueEndIdx_1]))
					{
						iValueEndIdx_1++;
					}

					iValueEndIdx_2 = iIdx_2 + 1;

					while (iValueEndIdx_2 < iLen_2 && char.IsDigit(strItem_2[iValueEndIdx_2]))
					{
						iValueEndIdx_2++;
					}

					if (int.TryParse(strItem_1.Substring(iIdx_1, iValueEndIdx_1 - iIdx_1), out iSortResult) &&
						int.TryParse(strItem_2.Substring(iIdx_2, iValueEndIdx_2 - iIdx_2), out int iNumValue_2))
					{
						if (iSortResult == iNumValue_2)
						{
							// Number value segment ended, move cursors to end of number value:
							iIdx_1 = iValueEndIdx_1;
							iIdx_2 = iValueEndIdx_2;
							continue;
						}
						else if (iSortResult < iNumValue_2)
						{
							return -1;
						}

						return 1;
					}
				}

				// No number value, just perform natural text comparison:
				if ((iSortResult = comparer.Compare(strItem_1[iIdx_1].ToString(), strItem_2[iIdx_2].ToString())) == 0)
				{
					// Text value match, move both cursors to the next char:
					iIdx_1++;
					iIdx_2++;
				}
				else
				{
					// Natural order comparison result:
					return iSortResult;
				}
			}

			if (iLen_1 != iLen_2)
			{
				// Shorter of the items wins (when natural order comparison is equal):
				if (iLen_1 < iLen_2)
				{
					return -1;
				}

				return 1;
			}

			return 0;
		}


		public static int NaturalFileNameComparer(string strName_1, string strName_2)
		{
			if (strName_1 == null)
			{
				strName_1 = string.Empty;
			}

			if (strName_2 == null)
			{
				strName_2 = string.Empty;
			}

			int iSortResult;
			int iExt_1 = strName_1.LastIndexOf('.');
			int iExt_2 = strName_2.LastIndexOf('.');

			if (iExt_1 >= 0 && iExt_2 >= 0)
			{
				if ((iSortResult =
						NaturalStringComparer(
								strName_1.Substring(0, iExt_1),
								strName_2.Substring(0, iExt_2))) == 0)
				{
					return
						NaturalStringComparer(
								strName_1.Substring(iExt_1).ToLower(),
								strName_2.Substring(iExt_2).ToLower());
				}

				return iSortResult;
			}
			else
			{
				return
					NaturalStringComparer(
						strName_1,
						strName_2);
			}
		}


		// Remove a last string if present and append new string:
		public static string TrimLastString(string strSource, string strTrim, string strAppend = null)
		{
			if (!string.IsNullOrEmpty(strSource))
			{
				if (!string.IsNullOrEmpty(strTrim) && strSource.EndsWith(strTrim, StringComparison.OrdinalIgnoreCase))
				{
					strSource = strSource.Substring(0, strSource.Length - strTrim.Length);
				}

				if (string.IsNullOrEmpty(strAppend))
				{
					return strSource;
				}

				return (strSource + strAppend);
			}
			else if (string.IsNullOrEmpty(strAppend))
			{
				return strSource;
			}

			return strAppend;
		}


		public static int GetTextAsSingleLine(
					out string strLine, string strSourceText,
					int iSrcOffset = 0, int iMaxLen = -1, char[][] ARR_chReplace = null,
					char[] ARR_chStop = null, string strAppendIfExceedMaxLen = "")
		{
			strLine = string.Empty;

			if (string.IsNullOrWhiteSpace(strSourceText))
			{
				return 0;
			}

			int iCount_Source = strSourceText.Length;
			int iCount_Resulting = 0;
			int iSpaceCount = 0;

			StringBuilder sbText = new StringBuilder();

			if (iMaxLen <= 0)
			{
				iMaxLen = iCount_Source;
			}

			if (iSrcOffset < 0)
			{
				iSrcOffset = 0;
			}

			while (iSrcOffset < iCount_Source)
			{
				int iIdx;
				char value = strSourceText[iSrcOffset++];

				if (ARR_chStop != null && Array.IndexOf(ARR_chStop, value) >= 0 && iCount_Resulting > 0)
				{
					strLine = sbText.ToString();
					return iSrcOffset;
				}

				if (ARR_chReplace != null && (iIdx = Array.IndexOf(ARR_chReplace[0], value)) >= 0)
				{
					if (ARR_chReplace[1] == null || ARR_chReplace[1].Length == 0)
					{
						continue;
					}

					// Param index exceeds replacement array size?
					// Use last replacement character found:
					if (iIdx >= ARR_chReplace[1].Length)
					{
						iIdx = ARR_chReplace[1].Length - 1;
					}

					value = ARR_chReplace[1][iIdx];
				}

				if (value > ' ')
				{
					if (iSpaceCount > 0)
					{
						iSpaceCount = 0;

						if (iCount_Resulting > 0)
						{
							sbText.Append(' ');
							iCount_Resulting++;
						}
					}

					sbText.Append(value);
					iCount_Resulting++;
				}
				else
				{
					iSpaceCount = 1;
				}

				if ((iCount_Resulting + iSpaceCount) >= iMaxLen)
				{
					break;
				}
			}

			strLine = sbText.ToString();

			if (iSrcOffset < iCount_Source && !string.IsNullOrEmpty(strAppendIfExceedMaxLen))
			{
				// Traverse partial line in case the exceeding source is whitespace
				// only. In that case, we do not have line overflow:
				for (int iCheck = iSrcOffset; iCheck < iCount_Source; iCheck++)
				{
					if (strSourceText[iCheck] > ' ')
					{
						if (ARR_chReplace == null || Array.IndexOf(ARR_chReplace[0], strSourceText[iCheck]) < 0)
						{
							// Signal source exceed maximum length for the line read:
							strLine += strAppendIfExceedMaxLen;
							break;
						}
					}
				}
			}

			return iSrcOffset;
		}


		// null string wrapper:
		public static string EmptyIfNull(this string strSource, bool bTrim = false)
		{
			if (strSource != null)
			{
				if (bTrim)
				{
					return strSource.Trim();
				}

				return strSource;
			}

			return string.Empty;
		}


		// Precision numeric format ("0.0.0..."):
		public static string ToNumberString(this double dSrcValue, int iDecimalPrecisionLength)
		{
			string strFormat = "0";

			if (iDecimalPrecisionLength > 0)
			{
				strFormat += ("." + new string('0', iDecimalPrecisionLength));
			}

			return dSrcValue.ToString(strFormat, CultureInfo.InvariantCulture);
		}


		public static string ToLongDateString(this DateTime SrcDateTime)
		{
			// Returns long date format in the local user's regional culture ("MMMM d, yyyy"):
			return SrcDateTime.ToString("D");
		}


		public static string ToShortTimeString(this DateTime SrcDateTime)
		{
			// Returns short time format in the local user's regional culture ("h:mm tt"):
			return SrcDateTime.ToString("t");
		}


		// Return a string stripped of any standard series numbers with the following formatting:
		// - Source text MUST END with a series number using one of: '-#', '_#' or ' #' formatting.
		// - Source text MUST END with a series number in parenthesis: ' (#)'.
		// - Source text MUST END with a series number in braces: ' [#]'
		// - Matching characters before the number are removed as well: "- " or "_ " or " ("
		// - Spacing before the separator series characters are also removed.
		//
		public static string RemoveTrailingNumbers(string strSource)
		{
			if (!string.IsNullOrEmpty(strSource))
			{
				// THROW AWAY ANY TRAILING WHITESPACE:
				strSource = strSource.TrimEnd();

				if (!string.IsNullOrEmpty(strSource))
				{
					char chEndMatch = '\\';	// Match none.
					char value = strSource[strSource.Length - 1];

					switch (value)
					{
						case ')':
							chEndMatch = '(';
							break;
						case ']':
							chEndMatch = '[';
							break;
					}

					if (chEndMatch != '\\')
					{
						int iIdx = strSource.LastIndexOf(chEndMatch);
						if (iIdx < 0)
						{
							return strSource;
						}

						// Just verifying numbers within start and stop chars:
						for (int iCheck = (strSource.Length - 2); iCheck > iIdx; iCheck--)
						{
							if (!char.IsDigit(strSource[iCheck]))
							{
								return strSource;
							}
						}

						// Exclude trailing whitespace before stop char:
						return strSource.Substring(0, iIdx).TrimEnd();
					}
					else
					{
						// Loop to find first non-number (last char)
						for (int iIdx = (strSource.Length - 1); iIdx >= 0; iIdx--)
						{
							if (!char.IsDigit(strSource[iIdx]))
							{
								if ((iIdx + 1) >= strSource.Length || (strSource[iIdx] != '-' && strSource[iIdx] != '_' && !char.IsWhiteSpace(strSource[iIdx])))
								{
									break;
								}

								// Check if the routine should stop & exit here:
								// CAUTION:
								//	. there must be at least one whitespace between the separator and the number.
								//	. is there a numeric (non-series number) value provided? (might be good use of space?)
								//
								for (; iIdx >= 0; iIdx--)
								{
									if (strSource[iIdx] != '-' && strSource[iIdx] != '_' && !char.IsWhiteSpace(strSource[iIdx]))
									{
										break;
									}
								}

								if (++iIdx <= 0)
								{
									return string.Empty;
								}

								return strSource.Substring(0, iIdx);
							}
						}
					}
				}
			}

			return strSource;
		}


		public static int GetTextLength(string strText, bool bExcludeLastNewLine = false)
		{
			if (strText == null)
			{
				return 0;
			}

			int iLength = strText.Length;

			if (bExcludeLastNewLine && iLength > 0)
			{
				if (strText[iLength - 1] == _CONST_CtrlChar_LF) // LF = Line Feed
				{
					iLength--;
				}

				if (iLength > 0 && strText[iLength - 1] == _CONST_CtrlChar_CR) // CR = Carriage Return
				{
					iLength--;
				}
			}

			return iLength;
		}


		public static void GetTextLines(string strSource, Func<string, bool, object, bool> OnTextLineFound, object objTextLineFoundParam = null)
		{
			// CALLBACK:
			//
			// CALLBACK 'Func<string, bool, object, bool> OnTextLineFound( string strTextLine, bool bHasLineEnd, object objParam )'
			// should return TRUE to continue by TRACKING NEXT LINE or FALSE to STOP tracking remaining text lines:
			//
			int iSegmentOffset = 0;
			int iLen, iOffsetOfChar = 0; // offset within source segment.
			bool bFound = false;

			for (iLen = strSource.Length; iOffsetOfChar < iLen; iOffsetOfChar++)
			{
				if (strSource[iOffsetOfChar] == _CONST_CtrlChar_CR) // CR = Carriage Return
				{
					bFound = true;
				}
				else if (strSource[iOffsetOfChar] == _CONST_CtrlChar_LF) // LF = Line Feed
				{
					// Skip over LF and CR combination:
					if (iOffsetOfChar > 0 && strSource[iOffsetOfChar - 1] == _CONST_CtrlChar_CR) // CR = Carriage Return
					{
						if (iSegmentOffset == iOffsetOfChar)
						{
							// A blank line encountered. Bypass CR and OnTextLineFound callback.
							iSegmentOffset++;
						}

						continue;
					}

					bFound = true;
				}

				if (bFound)
				{
					if (!OnTextLineFound(strSource.Substring(iSegmentOffset, iOffsetOfChar - iSegmentOffset), true, objTextLineFoundParam))
					{
						// Callback canceled:
						return;
					}

					bFound = false;

					iSegmentOffset = iOffsetOfChar + 1;
				}
			}

			if (iOffsetOfChar > iSegmentOffset)
			{
				OnTextLineFound(strSource.Substring(iSegmentOffset, iOffsetOfChar - iSegmentOffset), false, objTextLineFoundParam);
			}
		}


		public static void RemoveRepeatedLines(string strSource, Action<string> NewLineCallback, Action AddBlankLineCallback)
		{
			IChRemoveRepeatedLinesArgs NewLineArg = new IChRemoveRepeatedLinesArgs(NewLineCallback, AddBlankLineCallback);

			GetTextLines(strSource, RemoveRepeatedLines_OnLineFound, NewLineArg);
		}


		private static bool RemoveRepeatedLines_OnLineFound(string strLine, bool bHasLineEnd, object objParam)
		{
			IChRemoveRepeatedLinesArgs LineArgs = (IChRemoveRepeatedLinesArgs)objParam;

			if (string.IsNullOrEmpty(strLine))
			{
				// Blank line is only added before the next distinct line:
				LineArgs.InsertBlankLine = true;
				return true;
			}

			if (string.Compare(strLine, LineArgs.LastLine, StringComparison.OrdinalIgnoreCase) != 0)
			{
				if (LineArgs.InsertBlankLine)
				{
					LineArgs.OnAddBlankLine();
					LineArgs.InsertBlankLine = false;
				}

				LineArgs.LastLine = strLine;
				LineArgs.OnNewLine(strLine);
			}

			return true;
		}


		public static int ExtractParam(string strSource, int iStartIdx, out string strParam, char chEndSep = ';')
		{
			int iIdx = strSource.IndexOf(chEndSep, iStartIdx);

			if (iIdx < 0)
			{
				// Get the remaining string:
				strParam = strSource.Substring(iStartIdx);
				return strSource.Length;
			}

			// Get the string segment:
			strParam = strSource.Substring(iStartIdx, iIdx - iStartIdx);
			return ++iIdx;
		}


		public static BigInteger? IpToBigInteger(string strIp, uint uPort)
		{
			BigInteger? IpValue = IpToBigInteger(strIp);

			if (IpValue.HasValue)
			{
				// Include port in the lower 32 bits:
				IpValue = (IpValue << 32) | new BigInteger(uPort);
			}

			return IpValue;
		}


		public static BigInteger? IpToBigInteger(string strIp)
		{
			// Convert an IP address to unsigned (absolute value) big integer:
			if (!string.IsNullOrEmpty(strIp))
			{
				string[] ARR_strIpSegments;

				BigInteger long_ip = 0;
				ulong ulConvert;

				ARR_strIpSegments = strIp.Split('.');

				if (ARR_strIpSegments.Length > 1)
				{
					// Source is an IP_v4 address:
					for (int iIdx = 0; iIdx < ARR_strIpSegments.Length; iIdx++)
					{
						if (ulong.TryParse(ARR_strIpSegments[iIdx], out ulConvert))
						{
							long_ip <<= 8;
							long_ip |= (byte)ulConvert;
							continue;
						}

						return null;
					}

					return long_ip;
				}

				ARR_strIpSegments = strIp.Split(':');

				if (ARR_strIpSegments.Length > 1 && ARR_strIpSegments.Length <= 8)
				{
					// Source is an IP_v6 address:
					long_ip = 1;
					byte bySeqT;

					for (int iIdx = 0; iIdx < ARR_strIpSegments.Length; iIdx++)
					{
						string strWordBytes = ARR_strIpSegments[iIdx];
						if (strWordBytes.Length > 4)
						{
							return null;
						}

						if (iIdx > 0 && (iIdx + 1) != ARR_strIpSegments.Length && strWordBytes.Length == 0)
						{
							// format: ::
							long_ip <<= (16 * (8 - (ARR_strIpSegments.Length - 1)));
						}
						else
						{
							// if the two word string is less than 4 bytes we left pad:
							for (int hx = (strWordBytes.Length); hx < 4; hx++)
							{
								long_ip <<= 4; // zero left padd
							}

							// conver the bytes in the source segment:
							for (int hx = 0; hx < strWordBytes.Length; hx++)
							{
								if (ByteUtil.HexToByte(strWordBytes[hx], out bySeqT))
								{
									long_ip <<= 4;
									long_ip |= bySeqT;
									continue;
								}

								return null;
							}
						}
					}

					return long_ip;
				}
			}

			return null;
		}


#if !COMPACTFRAMEWORK
		// Extension method for reading / writing output streams:
		public static IAsyncOperationWithProgress<uint, uint> WriteUtf8Async(this IRandomAccessStream DestStream, string strText)
		{
			return DestStream.WriteAsync(CryptographicBuffer.ConvertStringToBinary(strText, BinaryStringEncoding.Utf8));
		}


		public static void WriteUtf8(this Stream OutputStream, string strText)
		{
			if (!string.IsNullOrEmpty(strText))
			{
				byte[] ARR_btSource = Encoding.UTF8.GetBytes(strText);
				OutputStream.Write(ARR_btSource, 0, ARR_btSource.Length);
			}
		}


		public static byte[] GetAsUtf8Bytes(this string strSource)
		{
			return Encoding.UTF8.GetBytes(strSource);
		}
#endif				// ! COMPACTFRAMEWORK


		public static string GetAsUtf8String(byte[] ARR_btText)
		{
			return GetAsUtf8String(ARR_btText, 0, (ARR_btText != null ? ARR_btText.Length : 0));
		}


		public static string GetAsUtf8String(byte[] ARR_btText, int iOffset, int iSize)
		{
			if (ARR_btText != null && iSize > 0 && iOffset < ARR_btText.Length)
			{
				if (iOffset == 0 && iSize == ARR_btText.Length)
				{
					return Encoding.UTF8.GetString(ARR_btText);
				}

				return Encoding.UTF8.GetString(ARR_btText, iOffset, iSize);
			}

			return string.Empty;
		}


		// Case-insensitive search check:
		// - Returns empty string if the 'strFind' value was not found in the 'SourceList' enumeration.
		// - Return value (if matched) is the found string as it first appeared in the 'SourceList' enumeration.
		public static string CheckIfStringExists(this IEnumerable<string> SourceList, string strFind, bool bIgnoreCase = true)
		{
			return (SourceList.FirstOrDefault((str) => (string.Compare(str, strFind, bIgnoreCase) == 0)) ?? string.Empty);
		}


		public static string ToTitleCase(this string strSource)
		{
			if (strSource != null)
			{
				return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(strSource.ToLowerInvariant());
			}

			return string.Empty;
		}


		public static bool IsDoubleQuoted(string strText)
		{
			// Source begins with a double-quote and ends with a double-quote?
			if (strText != null)
			{
				for (int iIdx = 0, iMaxIdx = strText.Length; iIdx < iMaxIdx; iIdx++)
				{
					if (!char.IsWhiteSpace(strText[iIdx]))
					{
						if (strText[iIdx] != '"')
						{
							break;
						}

						for (int iEndIdx = (iMaxIdx - 1); iEndIdx > iIdx; iEndIdx--)
						{
							if (!char.IsWhiteSpace(strText[iEndIdx]))
							{
								return (strText[iEndIdx] == '"');
							}
						}

						break;
					}
				}
			}

			return false;
		}


		public static string ReplaceValueTokens<TArg>(string strSource, char chTokenWrapper, Func<string, TArg, string> OnTokenFound, TArg TokenFoundArg)
		{
			// Wrapped custom tokens in source string are replaced by the callback result;
			// a doubled wrapper character is returned as a single wrapper character.

			string strReplaced = string.Empty;
			int iTokenStartIdx = 0;
			int iTokenEndIdx;

			if (string.IsNullOrWhiteSpace(strSource))
			{
				return strSource;
			}

			// Parse the entire source string for tokens:
			for (int iIdx = 0; iIdx < strSource.Length; iIdx++)
			{
				// Look for start token:
				if (strSource[iIdx] == chTokenWrapper)
				{
					// Copy non token fragment to output string:
					if (iTokenStartIdx < iIdx)
					{
						strReplaced += strSource.Substring(iTokenStartIdx, iIdx - iTokenStartIdx);
					}

					iIdx++;

					// End of source string reached?
					if (iIdx >= strSource.Length || (iTokenEndIdx = strSource.IndexOf(chTokenWrapper, iIdx)) < 0)
					{
						iTokenStartIdx = iIdx - 1;
						break;
					}

					// Double percent sign?
					if (iTokenEndIdx == iIdx)
					{
						strReplaced += chTokenWrapper;
					}
					else if (OnTokenFound != null)
					{
						strReplaced += OnTokenFound(strSource.Substring(iIdx, iTokenEndIdx - iIdx), TokenFoundArg);
					}

					iIdx = iTokenEndIdx;
					iTokenStartIdx = iTokenEndIdx + 1;
				}
			}

			// Append last segment and return updated resulting source string:
			if (iTokenStartIdx < strSource.Length)
			{
				return strReplaced + strSource.Substring(iTokenStartIdx);
			}

			return strReplaced;
		}


		private class IChRemoveRepeatedLinesArgs
		{
			public string LastLine { get; set; }

			public bool InsertBlankLine { get; set; }

			public Action<string> OnNewLine { get; private set; }

			public Action OnAddBlankLine { get; private set; }


			public IChRemoveRepeatedLinesArgs(Action<string> NewLineCallback, Action AddBlankLineCallback)
			{
				LastLine = string.Empty;
				InsertBlankLine = false;
				OnNewLine = NewLineCallback;
				OnAddBlankLine = AddBlankLineCallback;
			}
		}
	}
}
