/*
 * Maps file-name extensions to content types and back through one case-insensitive table. Each
 * lookup falls back to the caller's default when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValvoVia
{
	public static class MimeTypeHelper
	{
		/// <summary>
		/// Keys ignore case, so ".PNG" finds "image/png"; several keys share one type, as ".jpg"
		/// and ".jpeg" do.
		/// </summary>
		private static readonly Dictionary<string, string> s_MAP_ExtToContentType = new(StringComparer.OrdinalIgnoreCase)
		{
			[".txt"] = "text/plain",
			[".log"] = "text/plain",
			[".csv"] = "text/csv",
			[".htm"] = "text/html",
			[".html"] = "text/html",
			[".xml"] = "text/xml",
			[".json"] = "application/json",
			[".pdf"] = "application/pdf",
			[".ps"] = "application/postscript",
			[".zip"] = "application/zip",
			[".png"] = "image/png",
			[".jpg"] = "image/jpeg",
			[".jpeg"] = "image/jpeg",
			[".gif"] = "image/gif",
			[".bmp"] = "image/bmp",
			[".svg"] = "image/svg+xml",
			[".bin"] = "application/octet-stream",
		};

		// The content type of a file, from its name's extension.
		public static string GetContentType(string strFilePath, string strDefaultContentType = null)
		{
			// A null path or one without an extension yields "", which is no key, so the default
			// is returned.
			string strExt = Path.GetExtension(strFilePath ?? string.Empty);
			return s_MAP_ExtToContentType.TryGetValue(strExt, out string strContentType) ? strContentType : strDefaultContentType;
		}

		// The file-name extension (with its dot) of a content type.
		public static string GetDefaultFileNameExt(string strContentType, string strDefaultExt = null)
		{
			// Parameters are dropped: "text/html; charset=utf-8" becomes "text/html".
			string strType = (strContentType ?? string.Empty).Split(';')[0].Trim();
			string strExt = s_MAP_ExtToContentType.FirstOrDefault(item => string.Equals(item.Value, strType, StringComparison.OrdinalIgnoreCase)).Key;
			return strExt ?? strDefaultExt;
		}
	}
}
