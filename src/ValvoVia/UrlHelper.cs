using System;

namespace ValvoVia
{
	public static class UrlHelper
	{
		// Appends "name=value" (escaped) to a query string, with '&' between items.
		public static void AppendUrlQueryParam(ref string strQueryString, string strName, string strValue)
		{
			string strItem = Uri.EscapeDataString(strName ?? string.Empty) + "=" + Uri.EscapeDataString(strValue ?? string.Empty);
			strQueryString = string.IsNullOrEmpty(strQueryString) ? strItem : strQueryString + "&" + strItem;
		}

		// Reads the query item at iOffset (a leading '?' is skipped) and moves iOffset past it; false when none is left.
		public static bool ParseUriQuery(string strQueryString, ref int iOffset, out string strName, out string strValue)
		{
			strName = strValue = string.Empty;
			if (string.IsNullOrEmpty(strQueryString))
				return false;

			while (iOffset < strQueryString.Length)
			{
				if (strQueryString[iOffset] == '?' || strQueryString[iOffset] == '&')
				{
					iOffset++;
					continue;
				}

				int iEnd = strQueryString.IndexOf('&', iOffset);
				if (iEnd < 0)
					iEnd = strQueryString.Length;

				string strItem = strQueryString.Substring(iOffset, iEnd - iOffset);
				iOffset = iEnd;

				int iSeparator = strItem.IndexOf('=');
				strName = Uri.UnescapeDataString(iSeparator < 0 ? strItem : strItem.Substring(0, iSeparator));
				strValue = iSeparator < 0 ? string.Empty : Uri.UnescapeDataString(strItem.Substring(iSeparator + 1));
				return true;
			}

			return false;
		}
	}
}
