/*
 * Maps the three NIST curves and three hash algorithms to fixed numeric identifiers. It also turns
 * a curve identifier back into its short text name.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;

using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

using ValvoVia.LibInterop;

namespace ValvoVia.Crypto
{
	public static class CryptoConst
	{
		public enum EnumCurveNameNid
		{
			nistp256 = 415,
			nistp384 = 715,
			nistp521 = 716
		}
		public enum EnumHashTypeNid
		{
			SHA1 = 64,
			SHA256 = 672,
			SHA512 = 674
		}
		public static string GetCurveName(EnumCurveNameNid enCurveNameNid)
		{
			switch (enCurveNameNid)
			{
				case EnumCurveNameNid.nistp256: return "nistp256";
				case EnumCurveNameNid.nistp384: return "nistp384";
				case EnumCurveNameNid.nistp521: return "nistp521";
				// Any value outside the three listed curves ends here, such as an integer cast to
				// the enum.
				default: throw new ArgumentException();
			}
		}
	}
}
