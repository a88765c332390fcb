using System;
using System.IO;
using static ValvoVia.Text.CharacterEncoding;

namespace ValvoVia
{
	// A data: URI ("data:[<mediatype>][;filename=<filename>][;base64],<data>") whose data arrives in pieces
	// and is decoded into a stream as it comes.
	public class IChDataURI
	{
		private const string _CONST_strScheme = "data:";

		private readonly bool m_bIsBase64;
		private readonly string m_strFileName;
		private IChBlob m_SavedPartialBlob;

		public string ContentType { get; }

		private IChDataURI(string strContentType, string strFileName, bool bIsBase64)
		{
			ContentType = strContentType;
			m_strFileName = strFileName;
			m_bIsBase64 = bIsBase64;
		}

		public static bool IsDataURI(Uri RefUri) => RefUri != null && RefUri.IsAbsoluteUri && RefUri.Scheme == "data";

		// The header is the text before the comma; null when it is not a data: URI.
		public static IChDataURI ParseHeader(string strHeader, CodePage enCharCodePage)
		{
			strHeader = strHeader?.Trim();
			if (string.IsNullOrEmpty(strHeader) || !strHeader.StartsWith(_CONST_strScheme, StringComparison.OrdinalIgnoreCase))
				return null;

			string[] ARR_strParams = strHeader.Substring(_CONST_strScheme.Length).Split(';');
			string strContentType = ARR_strParams[0].Trim();
			string strFileName = string.Empty;
			bool bIsBase64 = false;
			for (int i = 1; i < ARR_strParams.Length; i++)
			{
				string strParam = ARR_strParams[i].Trim();
				if (strParam.Equals("base64", StringComparison.OrdinalIgnoreCase))
					bIsBase64 = true;
				else if (strParam.StartsWith("filename=", StringComparison.OrdinalIgnoreCase))
					strFileName = Uri.UnescapeDataString(strParam.Substring("filename=".Length).Trim('"'));
			}

			return new IChDataURI(string.IsNullOrEmpty(strContentType) ? "text/plain" : strContentType, strFileName, bIsBase64);
		}

		public string GetFileName() => SharedUtil.EnsureFileName(m_strFileName, ContentType);

		// Decodes ARR_btData[iOffset..iOffsetUpperBound) into the stream; a piece cut short waits for the next call.
		public void Consume(Stream STREAM_WriteTo, byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
		{
			if (m_bIsBase64)
				ByteUtil.DecodeBase64ToStream(STREAM_WriteTo, ARR_btData, iOffset, iOffsetUpperBound, ref m_SavedPartialBlob);
			else
				ByteUtil.UrlDecode(STREAM_WriteTo, ARR_btData, iOffset, iOffsetUpperBound, ref m_SavedPartialBlob);
		}

		// Writes what is left of the data.
		public int Flush(Stream STREAM_WriteTo)
		{
			int iRemains = m_bIsBase64 ? ByteUtil.FlushBase64ToStream(STREAM_WriteTo, m_SavedPartialBlob) : 0;
			m_SavedPartialBlob = null;
			STREAM_WriteTo.Flush();
			return iRemains;
		}
	}
}
