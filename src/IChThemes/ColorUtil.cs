/*
 * Converts colors between packed ARGB integers, hex and CSS-style strings, named WPF colors and
 * HSL, and offers blending helpers, alongside a set of byte-buffer utilities. IChAllocHGlobal
 * records every unmanaged block it hands out, so one Free or Dispose releases them all. IChBlob
 * and IChBlobWriter grow a byte array as data is appended and can detach it, while IChBlobReader
 * walks a fixed array with a cursor. The reader and writer use the same layout: big-endian 32-bit
 * integers, strings as a 4-byte length followed by the bytes, and unsigned big integers given a
 * leading zero byte when their top bit is set.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;

namespace ValvoVia
{
	/// <summary>
	/// Extension and helper methods for System.Windows.Media.Color; all are static, hold no state
	/// and leave their inputs unchanged.
	/// </summary>
	internal static class ColorUtil
	{
		#region ToColor
		// Shifted ARGB uInt32 to color
		// Source color variable must be fullfills the layout below
		//  < 01  02  03  04  05  06  07  08  09  10  11  12  13  14  15  16  17  18  19  20  21  22  23  24  25  26  27  28  29  30  31  32 >
		//   | A                                                     | R                                             | G                         | B |
		/// <summary>
		/// Convert uint 4 bytes value(0xAARRGGBB) to Color
		/// </summary>
		/// <param name="uColorARGB">Source uInt32 value to transfer (binary uInt32 layout in type of 0xAARRGGBB)</param>
		/// <returns>Color Value</returns>
		public static Color ToColor(this uint uColorARGB)
		{
			// Each mask isolates one byte and the shift moves it to the low end, e.g. 0x80FF0000
			// gives A=0x80, R=0xFF, G=0, B=0.
			return Color.FromArgb((byte)((uColorARGB & 0xFF000000) >> 24),
								  (byte)((uColorARGB & 0x00FF0000) >> 16),
								  (byte)((uColorARGB & 0x0000FF00) >> 8),
								  (byte)((uColorARGB & 0x000000FF)));
		}

		public static SolidColorBrush ToSolidColorBrush(this uint uColorARGB)
		{
			return new SolidColorBrush(uColorARGB.ToColor());
		}
		#endregion

		#region ToString
		public static string ToRGBString(this Color clSource, bool bApplyAlpha = false)
		{
			// http://stackoverflow.com/questions/5623127/wpf-how-do-i-specify-colors-in-hex-or-ints
			if (bApplyAlpha && clSource.A < 255)
			{
				// Scaling each channel by A/255 blends the color toward black, e.g. R=200 with
				// A=128 gives 200*0.502=100.4, truncated to 100, written "64".
				double dApplyAlpha = clSource.A / (double)255;
				return String.Format("#{0:x2}{1:x2}{2:x2}",
					(byte)(clSource.R * dApplyAlpha),
					(byte)(clSource.G * dApplyAlpha),
					(byte)(clSource.B * dApplyAlpha)
				);
			}
			else
			{
				// Alpha is dropped here, so "#rrggbb" is always seven characters in lowercase hex.
				return String.Format("#{0:x2}{1:x2}{2:x2}",
					clSource.R,
					clSource.G,
					clSource.B);
			}
		}
		#endregion

		#region ToHtmlString
		public static string ToHtmlRGBA(this Color clSrc)
		{
			string animOpacity = "1.0";
			if (clSrc.A < 255)
			{
				// Invariant culture keeps the decimal point a '.', as CSS needs, e.g. A=128 gives
				// "0.50"; an opaque color keeps the literal "1.0".
				animOpacity = (clSrc.A / (double)255).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
			}

			return string.Format("rgba({0},{1},{2},{3})", [clSrc.R, clSrc.G, clSrc.B, animOpacity]);
		}
		#endregion

		#region ToUInt32
		public static uint ToUInt32(this Color clSrc)
		{
			// Byte operands are promoted to int, so an A of 0x80 or more makes the int negative;
			// in the default unchecked context the cast to uint keeps the same bit pattern.
			return (uint)((clSrc.A << 24) | (clSrc.R << 16) | (clSrc.G << 8) | (clSrc.B));
		}
		#endregion

		#region ToColorFromRGBString
		public static Color ToColorFromRGBString(this string strSrc, Color clDefault)
		{
			// Any string that the nullable overload rejects yields clDefault instead of null.
			return ToColorFromRGBString(strSrc) ?? clDefault;
		}

		public static Color? ToColorFromRGBString(this string strRGB)
		{
			// Only strings starting with '#' of total length 7 ("#RRGGBB") or 9 ("#AARRGGBB") are
			// parsed; every other input returns null.
			if (!string.IsNullOrEmpty(strRGB) && strRGB[0] == '#')
			{
				var ARR_btRGB = default(byte[]);

				// No alpha - return color w/ 100% opacity
				if (strRGB.Length == (1 + 6))
				{
					try
					{
						// If decoding throws, the empty catch swallows it and control falls
						// through to return null.
						ARR_btRGB = ByteUtil.DecodeFromHexString(strRGB.Substring(1, 6)!);
						return Color.FromArgb(byte.MaxValue, ARR_btRGB[0], ARR_btRGB[1], ARR_btRGB[2]);
					}
					catch { /* ignore */ }
				}

				// Apply alpha value
				else if (strRGB.Length == (1 + 8))
				{
					try
					{
						ARR_btRGB = ByteUtil.DecodeFromHexString(strRGB.Substring(1, 8)!);
						// In the eight-digit form the first decoded byte is taken as alpha, so
						// "#80FF0000" becomes a half-transparent red.
						return Color.FromArgb(ARR_btRGB[0], ARR_btRGB[1], ARR_btRGB[2], ARR_btRGB[3]);

					}
					catch { /* ignore */}
				}
			}

			return null;
		}

		public static Color ToColorFromNameOrRGB(this string strNameOrRGB, Color clDefault)
		{
			if (!(string.IsNullOrEmpty(strNameOrRGB)))
			{
				// Hex strings are tried first, so a leading '#' never reaches the name lookup
				// below.
				var clConverted = strNameOrRGB.ToColorFromRGBString();
				if (clConverted.HasValue)
					return clConverted.Value;

				// Scans the static properties of Colors for a case-insensitive name match, so
				// "red" or "RED" both find Colors.Red; GetValue(null) works because the properties
				// are static.
				foreach (var clProperty in typeof(Colors).GetRuntimeProperties())
				{
					if (string.Compare(clProperty.Name, strNameOrRGB, StringComparison.OrdinalIgnoreCase) == 0)
						return (Color)(clProperty.GetValue(null) ?? clDefault);
				}
			}
			return clDefault;
		}
		#endregion

		#region Helpers
		public static bool IsColorDark(Color clCheck)
		{
			// The weights 5+2+1 sum to 8, so this tests whether the weighted channel average is at
			// most 128; mid grey (128,128,128) gives 1024 and counts as dark, 129 does not.
			return ((5 * clCheck.G) + (2 * clCheck.R) + clCheck.B) <= 8 * 128;
		}

		/// * UI/UX: Alpha-Blending
		/// https://stackoverflow.com/a/13135798
		public static Color BlendColor(Color Foreground, Color Background)
		{
			// The result is always opaque; 32897>>23 stands in for dividing by 255 (32897/8388608
			// is about 1/255), e.g. foreground R=255 A=128 over background R=0 gives
			// 255*128*32897>>23 = 128.
			return Color.FromArgb
			(
				255,
				(byte)(Background.R + (((Foreground.R - Background.R) * Foreground.A * 32897) >> 23)),
				(byte)(Background.G + (((Foreground.G - Background.G) * Foreground.A * 32897) >> 23)),
				(byte)(Background.B + (((Foreground.B - Background.B) * Foreground.A * 32897) >> 23))
			);
        }

		// https://stackoverflow.com/a/26757374
		/// <summary>
		/// Apply alpha channel to Non-Transparant bitmap data with specified color
		/// </summary>
		/// <param name="BgraPixels">BGRA32 Pixel Buffers</param>
		/// <param name="clBackground">Specified Color where alpha channel is 0</param>
		/// <remarks>Array layout is BGRA32. Otherwise will corrupt the data!</remarks>
        public static void AlphaBlend(byte[] BgraPixels, Windows.UI.Color clBackground)
		{
			// B holds the background alpha, not a blue channel; the blue value is ARR_btRGB[2].
			var   B = clBackground.A;
			var ARR_btRGB = new[]
			{
				(uint)clBackground.R,
				(uint)clBackground.G,
				(uint)clBackground.B,
			};

			// Alpha Channel
            byte A;
            // |-> Processs
			for (int i = 0; i < BgraPixels.Length; i++)
			{
				// Pixels are processed four bytes at a time: the three increments inside the body
				// plus the loop's own one advance i by exactly one pixel.
				A = BgraPixels[i + 3];
                // Adds the background channel weighted by transparency (255-A), so a fully
                // transparent pixel (A=0) gains the whole background value, e.g. 200*255*32897>>23
                // = 200, while an opaque pixel is unchanged.
                BgraPixels[i] = (byte)(BgraPixels[i] + (ARR_btRGB[2] * (255 - A) * 32897 >> 23)); i++;
                BgraPixels[i] = (byte)(BgraPixels[i] + (ARR_btRGB[1] * (255 - A) * 32897 >> 23)); i++;
                BgraPixels[i] = (byte)(BgraPixels[i] + (ARR_btRGB[0] * (255 - A) * 32897 >> 23)); i++;
                // The new alpha is A plus the background alpha scaled by (255-A)/255, so an opaque
                // background always yields an opaque pixel.
                BgraPixels[i] = (byte)(         A    + (      B      * (255 - A) * 32897 >> 23));
            }
        }

		// https://bahamas10.github.io/ccolor/, https://stackoverflow.com/a/1177569
		public static double CalcEuclideanDistance(Color clOne, Color clTwo)
		{
			// Plain RGB distance with alpha ignored; identical colors give 0 and black versus
			// white gives sqrt(3*255^2), about 441.7.
			var dRedDistance   = Math.Pow(Convert.ToDouble(clTwo.R) - clOne.R, 2);
			var dGreenDistance = Math.Pow(Convert.ToDouble(clTwo.G) - clOne.G, 2);
			var dBlueDistance  = Math.Pow(Convert.ToDouble(clTwo.B) - clOne.B, 2);
			return Math.Sqrt(dRedDistance + dGreenDistance + dBlueDistance);
		}

		// Adjust only Lightness
		public static Color AdjustLightness(Color clSource, double dAdjust)
		{
			// Get HSL value of Source Color
			ColorToHsl(clSource, out var h, out var s, out var l);

			// Adjust lightness for HSLtoRGB
			return HslToColor(h, s, (l * dAdjust));
		}
		// Converted from C++ MFC: http://www.codeproject.com/Articles/2095/How-to-derive-hue-saturation-and-luminance-as-wel, and modified to C#.
		private static void ColorToHsl(Color clSource, out double h, out double s, out double l)
		{
			// Channels are normalised to 0..1 before the HSL math.
			var dRed   = clSource.R / 255.0;
			var dGreen = clSource.G / 255.0;
			var dBlue  = clSource.B / 255.0;

			// dCmax receives the smallest channel and dCmin the largest, so dDelta below is never
			// negative and the hue tests compare each channel against the largest value.
			var dCmax = Math.Min(dRed, Math.Min(dGreen, dBlue));
			var dCmin = Math.Max(dRed, Math.Max(dGreen, dBlue));

			var dDelta = dCmin - dCmax;

			h = s = .0;
			// For pure red (1,0,0) this gives l=0.5, s=1/(2*0.5)=1 and h=0, i.e. HSL (0, 100, 50)
			// after scaling.
			l = (dCmin + dCmax) / 2;

			// A zero spread means a grey, which keeps h and s at 0.
			if (dDelta != .0)
			{
				if (l <= 0.5)
					s = dDelta / ((2.0 * l));

				else s = dDelta / (2.0 - (2.0 * l));

				// Ties are settled in the order red, blue, green, so when red equals the largest
				// channel its formula is used even if another channel is equal.
				if (dRed == dCmin)
				{
					h = (dGreen - dBlue) / dDelta;
					// Adding 6 keeps the hue sector positive, so h ends in 0..6 before the scaling
					// to degrees.
					if (dGreen < dBlue)
						h = h + 6.0;
				}
				else if (dBlue == dCmin)
					h = 4.0 + ((dRed - dGreen) / dDelta);

				else if (dGreen == dCmin)
					h = 2.0 + ((dBlue - dRed) / dDelta);
            }

			// Hue is returned in degrees (0..360) while saturation and lightness are percentages
			// rounded to three decimals, the units HslToColor expects.
			h *= 60.0;
			s = Math.Round(s * 100.0, 3);
			l = Math.Round(l * 100.0, 3);
        }
		/// <summary>
		/// Expects h in sextants (0..6) and s, l in 0..1; on return r, g, b hold the chroma parts
		/// and l has been turned into the offset the caller adds to each of them.
		/// </summary>
		private static void RotateHslForRgb(double h, double s, ref double l, out double r, out double g, out double b)
		{
			// Without this nudge Math.Ceiling(0) would be 0, which hits the default case and drops
			// all chroma; 0.00001 rounds up to sector 1 instead.
			if (h == .0)
			{
				// avoid reminder 0 => add 0.00001
				h = 0.00001;
			}

			// Chroma C=(1-|2l-1|)*s is largest at l=0.5 and zero at black or white; dTemp is the
			// second component X=C*(1-|h mod 2 - 1|).
			var dRgbChroma = ((1 - Math.Abs(2 * l - 1)) * s);
			var dTemp	   = dRgbChroma * (1 - Math.Abs(h % 2 - 1));

			// Converts l to m=l-C/2 through the ref parameter, so the caller's (channel+l)*255
			// produces the final RGB.
			l -= 0.5 * dRgbChroma;

			// Each unit range of h picks the channel order of one 60-degree sector, e.g. h in
			// (1,2] (60-120 degrees) makes green the strongest; h above 6 falls to the default and
			// gives black chroma.
			switch (Math.Ceiling(h))
			{
				case 1:
					r = dRgbChroma;
					g = dTemp;
					b = 0;
					break;
				case 2:
					r = dTemp;
					g = dRgbChroma;
					b = 0;
					break;
				case 3:
					r = 0;
					g = dRgbChroma;
					b = dTemp;
					break;
				case 4:
					r = 0;
					g = dTemp;
					b = dRgbChroma;
					break;
				case 5:
					r = dTemp;
					g = 0;
					b = dRgbChroma;
					break;
				case 6:
					r = dRgbChroma;
					g = 0;
					b = dTemp;
					break;
				default:
					r = g = b = 0;
					break;
            }
        }

        // http://stackoverflow.com/questions/1209338/need-c-sharp-function-to-clamp-rgb-colors
        private static byte ClampToColor(double dValue)
		{
			if (dValue < .0)
				return (byte)0;

			if (dValue > 255.0)
				return (byte)255;

			// Values are truncated, not rounded, so 254.9 becomes 254.
			return (byte)dValue;
        }

		/// <summary>
		/// Convert HSL to Color
		/// </summary>
		/// <param name="h">Hue Ring (0~360)</param>
		/// <param name="s">Saturation (0~100)</param>
		/// <param name="l">Lightness or Luminance (0~100)</param>
		public static Color HslToColor(double h, double s, double l)
		{
			// Input is converted to sextants and 0..1 fractions, the ranges RotateHslForRgb
			// expects.
			h /= 60.0;
			s /= 100.0;
			l /= 100.0;

			// With zero (or negative) saturation the result is a grey built from lightness alone.
			if (s > .0)
			{
				RotateHslForRgb(h, s, ref l, out var r, out var g, out var b);
				// For h=0, s=100, l=50: C=1, m=0, sector 1 gives r=1, g almost 0, b=0, hence
				// (255,0,0).
				return Color.FromArgb(
						// Fullsturating Alpha to 255
						255,

						ClampToColor((r + l) * 255.0),
						ClampToColor((g + l) * 255.0),
						ClampToColor((b + l) * 255.0)
                    );
            }
            else
			{
				// Grey example: l=50 gives 127.5, truncated to 127 for all three channels.
				l = ClampToColor(l * 255.0);
                return Color.FromArgb(255, (byte)l, (byte)l, (byte)l);
            }
        }
		#endregion
	}

	/// <summary>
	/// I/O ch, HGlobal memory alloc/free helper
	/// </summary>
	public class IChAllocHGlobal :IDisposable
	{
		/// <summary>
		/// Releases every block handed out so far; pointers returned earlier must not be used
		/// afterwards.
		/// </summary>
		public void Dispose()
		{
			Free();
		}

		// * alloc memory to List
		public nint AllocHGlobal(int iLength)
		{
			// Each pointer is recorded so Free can release it; callers must not free it
			// themselves.
			var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            m_LIST_AllocHGlobal.Add(ptr);
            return ptr;
        }
		public nint RandomBytes(int iLength)
		{
			var ptr = AllocHGlobal(iLength);
			// Fills the new block with bytes from the WinRT CryptographicBuffer; ToArray is the
			// WindowsRuntime extension that turns the IBuffer into a byte array.
			System.Runtime.InteropServices.Marshal.Copy(Windows.Security.Cryptography.CryptographicBuffer.GenerateRandom((uint)iLength).ToArray(), 0, ptr, iLength);

			return ptr;
		}
		// Not even over obvious that in C#, bytes ARE copied from Source to destination.
		// C#'s array values are reference, the values are to be copied to destination instead of referencing memory addr. space.
		public nint Copy(byte[] ARR_btSource) => Copy(ARR_btSource, 0, ARR_btSource.Length);
		public nint Copy(byte[] ARR_btSource, int iOffset, int iLength)
		{
			// Copy array(copies values!) to HGlobal-alloc'd buffer
			var ptr = AllocHGlobal(iLength);
			// Copies iLength bytes starting at iOffset into the tracked block.
			System.Runtime.InteropServices.Marshal.Copy(ARR_btSource, iOffset, ptr, iLength);

			return ptr;
		}
		// * structSource to HGlobal-alloc buffer
		public nint StructureToPtr<T>([System.Diagnostics.CodeAnalysis.DisallowNull] T structSource)
		{
			// Allocate buffer
			var ptr = AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(T)));

			// Fill-up buffer to marshaled structure type.
			System.Runtime.InteropServices.Marshal.StructureToPtr<T>(structSource, ptr, false);

			// Return marshaled-filled-up buffer
			return ptr;
		}
		/// <summary>
		/// Copying one 'unmanaged' structure in Array to unmanaged memory addr.
		/// </summary>
		// * structSourceArray to HGlobal-alloc buffer
		public nint StructureArrayToPtr<T>([System.Diagnostics.CodeAnalysis.NotNull] T[] structSourceArray)
		{
			// SizeOf gives the marshalled size of T, which may differ from its managed size; each
			// element gets that many bytes, e.g. 8-byte elements ×3 take 24 bytes with element 2
			// at ptr+16.
			int iLength = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));

			// Allocate buffer
			var ptr = AllocHGlobal(iLength * structSourceArray.Length);

			for (int i = 0; i < structSourceArray.Length; ++i)
				System.Runtime.InteropServices.Marshal.StructureToPtr<T>(structSourceArray[i], ptr + (i * iLength), false);

			// Return marshaled-filled-up buffer
			return ptr;
		}

		public void Free()
		{
			// Freed newest first, then the list is cleared so a second Free or Dispose releases
			// nothing twice.
			for(int cc = (m_LIST_AllocHGlobal.Count - 1); cc >= 0; --cc)
				System.Runtime.InteropServices.Marshal.FreeHGlobal(m_LIST_AllocHGlobal[cc]);
			m_LIST_AllocHGlobal.Clear();
		}

		/// <summary>
		/// Reads from any unmanaged pointer into a new managed array; nothing is allocated in or
		/// tracked by the instance.
		/// </summary>
		public static byte[] Copy(nint ptrSource, int iLength)
		{
			var ARR_btDest = new byte[iLength];
			System.Runtime.InteropServices.Marshal.Copy(ptrSource, ARR_btDest, 0, iLength);

			// New byte array
			return ARR_btDest;
		}

		/// <summary>
		/// Every pointer returned by this instance and not yet released by Free.
		/// </summary>
		private System.Collections.Generic.List<nint> m_LIST_AllocHGlobal = new();
	}
	/// <summary>
	/// Array-view (original ArraySegment)
	/// </summary>
	/// <typeparam name="TSource"></typeparam>
	public class IChArraySlice<TSource>
	{
		/// <summary>
		/// Holds the caller's array by reference; Offset and Length are stored without checking
		/// them against Source.
		/// </summary>
		public TSource[] Source { get; private set; }
        public int Offset { get; private set; }
        public int Length { get; private set; }
        /// <summary>
        /// One shared zero-length instance per TSource.
        /// </summary>
        internal static readonly IChArraySlice<TSource> m_Empty = new(Array.Empty<TSource>(), 0, 0);
        public static IChArraySlice<TSource> Empty => m_Empty;

        /// <param name="Source">Source Array Reference</param>
        /// <param name="iOffset">Start Bytes Offset</param>
        /// <param name="iLength">Length of Bytes</param>
        public IChArraySlice(TSource[] Source, int iOffset, int iLength)
		{
			this.Source = Source;

			Offset = iOffset;
			Length = iLength;
		}
	}

	/// <summary>
	/// Blob, which array is resizable and lengthable
	/// </summary>
	public class IChBlob
	{
		/// <summary>
		/// m_ARR_btBlob is the capacity and m_iLength the used part; bytes past m_iLength are not
		/// part of the content.
		/// </summary>
		protected byte[] m_ARR_btBlob;
        protected int m_iLength;
        public int Length
        {
            get => m_iLength;
        }

        /// <param name="iInitSize">Initial buffer size in byte</param>
        public IChBlob(int  iInitSize = 256/* 256byte */)
        {
            // Length starts at 0; the initial size only sets capacity.
            m_ARR_btBlob = new byte[iInitSize];
		}
		public byte[] DetachByteArray(bool bResize = false)
		{
			var ARR_btReturn = m_ARR_btBlob;
			// Array.Resize gives a new array of exactly the used length; without bResize the
			// caller gets the whole buffer and must read Length before this call, because Length
			// is reset to 0 here.
			if (bResize && ARR_btReturn != null && ARR_btReturn.Length != m_iLength)
                Array.Resize(ref ARR_btReturn, m_iLength);

            m_iLength = 0;

			// Leaves the blob empty, so the next append allocates a new buffer instead of writing
			// into the detached one.
			m_ARR_btBlob = ByteUtil.Empty;
			return ARR_btReturn;
		}
		public byte[] GetBytes(out int iLength)
		{
			iLength = m_iLength;
			// Returns the internal array, which may be longer than iLength and is replaced
			// whenever the buffer grows.
			return m_ARR_btBlob;
        }
		public byte GetByteAt(int iIdx) => (iIdx < m_iLength && m_ARR_btBlob != null ? m_ARR_btBlob[iIdx] : default);
		protected void EnsureBuffer(int iReqSize)
		{
			// Rounds capacity up past the request to a multiple of 128, adding a full 128 when it
			// already is one: 300 gives 384, and 256 also gives 384.
			var ARR_NewBuffer = new byte[iReqSize + (128 - (iReqSize % 128))]; // 128byte
			// Only the used bytes are copied; the rest of the new buffer is zero.
			if (m_iLength > 0)
                System.Buffer.BlockCopy(m_ARR_btBlob!, 0, ARR_NewBuffer, 0, m_iLength);
            m_ARR_btBlob = ARR_NewBuffer!;
        }
		public byte[] SetLength(int iLength)
		{
			// Growing reallocates; shrinking or staying within capacity keeps the buffer, so bytes
			// between the old and new length hold whatever the buffer held before.
			if ((m_ARR_btBlob == null) || (iLength > m_ARR_btBlob.Length))
                EnsureBuffer(iLength);

            m_iLength = iLength;

			// The returned buffer is meant to be filled by the caller up to the new length.
			return m_ARR_btBlob ?? ByteUtil.Empty;
		}
		public void ResetLength() => m_iLength = 0;
		/// <summary>
		/// Check byte in Byte Array
		/// </summary>
		/// <param name="iIdx">Byte array index</param>
		/// <param name="btCheck">Byte to be compared</param>
		public bool IsByteAt(int iIdx, byte btCheck)
		{
			// Returns false rather than throwing when iIdx is past the used length.
			return (m_ARR_btBlob != null
				 && iIdx < m_ARR_btBlob.Length
				 && iIdx < m_iLength
				 && m_ARR_btBlob[iIdx] == btCheck);
        }
		public int Append(byte btAppend)
		{
			if ((m_ARR_btBlob == null) || (m_iLength + 1) > m_ARR_btBlob.Length)
                EnsureBuffer(m_iLength + 1);

            // Returns the new length, which equals the index just written plus one.
            m_ARR_btBlob[m_iLength++] = btAppend;
			return m_iLength;
        }
		public int Append(byte[] ARR_btAppend) => Append(ARR_btAppend, 0, ARR_btAppend.Length);
		public int Append(byte[]? ARR_btAppend, int iOffset, int iSize)
		{
			// A null source is ignored and the length is returned unchanged.
			if (ARR_btAppend != null)
			{
				if ((m_ARR_btBlob == null) || ((m_iLength + iSize) > m_ARR_btBlob.Length))
					EnsureBuffer(m_iLength + iSize);

				System.Buffer.BlockCopy(ARR_btAppend, iOffset, m_ARR_btBlob!, m_iLength, iSize);
				m_iLength += iSize;
			}
			return m_iLength;
        }
		/// <summary>
		/// Remove bytes at offset
		/// </summary>
		/// <param name="iOffset">Offset (byte index)</param>
		/// <param name="iSize">Length to remove</param>
		public void RemoveAt(int iOffset, int iSize = 1)
		{
			// Nothing happens for a non-positive size or an offset at or past the end.
			if (m_ARR_btBlob != null && iSize > 0 && iOffset < m_iLength)
			{
				// A range that reaches the end just truncates, e.g. length 10 with RemoveAt(7,5)
				// leaves length 7.
				if ((iOffset + iSize) >= m_iLength)
					m_iLength = iOffset;
				else
				{
					// Shifts the tail left over the removed range, e.g. length 10 with
					// RemoveAt(3,2) moves bytes 5..9 to 3..7 and leaves length 8.
					System.Buffer.BlockCopy(m_ARR_btBlob, iOffset + iSize, m_ARR_btBlob/* copyTo */, iOffset, m_iLength - (iOffset + iSize));
					m_iLength -= iSize;
				}
			}
		}

		/// <summary>
		/// Process inner buffer
		/// </summary>
		/// <param name="HandlerFunc">Callback and process the inner buffer</param>
		public void Process(Action<byte[], int, int> HandlerFunc)
		{
			// The handler receives the internal buffer itself, with offset 0 and the used length,
			// and is not called when the blob is empty.
			if(m_iLength > 0)
				HandlerFunc(m_ARR_btBlob, 0, m_iLength);
        }
    }

	/// <summary>
	/// I/O channel, Read fixed-length array
	/// </summary>
	public class IChBlobReader
	{
        /// <summary>
        /// Cursor into the source array; the reads below fetch bytes just behind it after
        /// advancing.
        /// </summary>
        public int ReadOffset { get; private set; }
        public int Length
        {
            get => m_ARR_btSourceBlob.Length;
        }

        private byte[] m_ARR_btSourceBlob = Array.Empty<byte>();
        #region Operations
        public IChBlobReader(byte[] ARR_btSourceBlob)
        {
            m_ARR_btSourceBlob = ARR_btSourceBlob;
            ReadOffset = 0;
        }
        /// <summary>
        /// Advances the cursor only if iRead bytes remain; on a shortfall it jumps to the end and
        /// returns false, so every later read also fails and returns 0 or an empty array.
        /// </summary>
        protected bool read(int iRead)
        {
            if (ReadOffset + iRead <= m_ARR_btSourceBlob.Length)
            {
                ReadOffset += iRead;
                return true;
            }
            else
            {
                ReadOffset = m_ARR_btSourceBlob.Length;
            }
            return false;
        }
        public byte read_BYTE()
        {
            return read(1) ? m_ARR_btSourceBlob[ReadOffset - 1] : default;
        }
        public ushort read_UINT16()
        {
            // Big-endian: bytes 01 02 give 0x0102 (258).
            return read(2) ? (ushort)((m_ARR_btSourceBlob[ReadOffset - 2] << 8) | m_ARR_btSourceBlob[ReadOffset - 1]) : default;
        }
        public uint read_UINT32()
        {
            // Big-endian: 00 00 01 02 gives 258.
            return (read(4) ? (uint)((m_ARR_btSourceBlob[ReadOffset - 4] << 24)
                                   | (m_ARR_btSourceBlob[ReadOffset - 3] << 16)
                                   | (m_ARR_btSourceBlob[ReadOffset - 2] <<  8)
                                   | (m_ARR_btSourceBlob[ReadOffset - 1])) : default);
        }
        public uint read_UINT32LE()
        {
            // Little-endian: the same bytes 00 00 01 02 give 0x02010000.
            return (read(4) ? (uint)((m_ARR_btSourceBlob[ReadOffset - 1] << 24)
                                   | (m_ARR_btSourceBlob[ReadOffset - 2] << 16)
                                   | (m_ARR_btSourceBlob[ReadOffset - 3] <<  8)
                                   | (m_ARR_btSourceBlob[ReadOffset - 4])) : default);
        }
        public byte[] read_BYTES(int iSize)
        {
            return ExtractBytes(iSize, bEnsurePositive: false);

        }
        public byte[] read_BIGINT(int iSize, bool bEnsurePositive = true)
        {
            return ExtractBytes(iSize, bEnsurePositive);
        }
        private byte[] ExtractBytes(int iSize, bool bEnsurePositive)
        {
            if (read(iSize))
            {
                int iOffset = 0;
                // When the first byte has its top bit set a zero byte is prepended, so the array
                // reads as a non-negative big-endian number: 80 01 becomes 00 80 01.
                if (bEnsurePositive && (m_ARR_btSourceBlob[ReadOffset - iSize] & 0x80) != 0)
                    iOffset = 1;

                var ARR_btReturn = new byte[iOffset + iSize];
                System.Buffer.BlockCopy(m_ARR_btSourceBlob, ReadOffset - iSize, ARR_btReturn, iOffset, iSize);
                return ARR_btReturn;
            }

            return Array.Empty<byte>();
        }
        /// <summary>
        /// A 4-byte big-endian length followed by that many bytes; a short input leaves the cursor
        /// at the end and returns an empty array.
        /// </summary>
        public byte[] read_STRING() => ExtractBytes((int)read_UINT32(), bEnsurePositive: false);
        public byte[] BlockCopy(byte[] ARR_btDest, int iDestOffset, int iSize)
        {
            if (read(iSize))
            {
                System.Buffer.BlockCopy(m_ARR_btSourceBlob, ReadOffset - iSize, ARR_btDest, iDestOffset, iSize);
                // Returns the destination on success and an empty array on failure, so callers can
                // tell the two apart by reference.
                return ARR_btDest;
            }

            return Array.Empty<byte>();
        }
        public bool Skip(int iSize) => read(iSize);

        #region _Statics
        #region _Streams
        public static byte[] read_BYTES(System.IO.Stream SourceStream, int iSize)
        {
            // Needs a seekable stream because Position and Length are read; nothing is consumed
            // when the bytes are not all there.
            if (iSize > 0 && (SourceStream.Position + iSize <= SourceStream.Length))
            {
                var ARR_btReturn = new byte[iSize];
                SourceStream.ReadExactly(ARR_btReturn, 0, ARR_btReturn.Length);
                return ARR_btReturn;
            }
            return Array.Empty<byte>();
        }
        public static uint read_UINT32LE(System.IO.Stream SourceStream)
        {
            // C# evaluates operands left to right, so the first byte read lands in the low bits.
            return (uint)(0 | (SourceStream.ReadByte()/* 1st */)
                            | (SourceStream.ReadByte() <<  8)
                            | (SourceStream.ReadByte() << 16)
                            | (SourceStream.ReadByte() << 24));
        }
        public static byte read_BYTE(System.IO.Stream SourceStream)
        {
            return (byte)SourceStream.ReadByte();
        }
        public static uint read_UINT32(System.IO.Stream SourceStream)
        {
            // Same as above but big-endian: the first byte read lands in the high bits.
            return (uint)(0 | (SourceStream.ReadByte() << 24)
                            | (SourceStream.ReadByte() << 16)
                            | (SourceStream.ReadByte() <<  8)
                            | (SourceStream.ReadByte()/* 4th */));
        }
        public static byte[] read_STRING(System.IO.Stream SourceStream) => read_BYTES(SourceStream,
                                                                                       (int)read_UINT32(SourceStream));
        // Bignum ref.
        // https://github.com/openssh/openssh-portable/blob/613ac6d1004574b7907ed01eaa072e536e817aae/sshbuf-getput-crypto.c#L117
		public static byte[] read_BIGNUM(System.IO.Stream SourceStream)
		{
			byte btLeading = 0;

			// The length is a big-endian prefix; a first data byte with its top bit set would be a
			// negative number and is rejected.
			int iLength = (int)read_UINT32(SourceStream);
			if (iLength > 0)
			{
				if (((btLeading = (byte)SourceStream.ReadByte()) & 0x80) != 0)
					throw new System.IO.InvalidDataException();
				--iLength;
			}
			// Skips leading zero bytes, e.g. length 3 with 00 00 05 returns just [05]; all-zero
			// data returns an empty array.
			while ((btLeading == 0) && iLength > 0)
			{
				btLeading = (byte)SourceStream.ReadByte();
				--iLength;
				if (btLeading != 0)
					break;
			}
			// If the last leading byte is non-zero or we've read any other data...
			if (iLength > 0 || btLeading != 0)
			{
				// The first non-zero byte was already consumed, so it is stored at index 0 and the
				// remaining iLength bytes follow.
				var ARR_btBignum = new byte[1 + iLength];
				ARR_btBignum[0] = btLeading;
				if (iLength > 0)
                    SourceStream.ReadExactly(ARR_btBignum, 1, iLength);
                return ARR_btBignum;
			}
			return Array.Empty<byte>();
		}
		public static void skip_STRING(System.IO.Stream SourceStream)
		{
			int iLength = (int)read_UINT32(SourceStream);
			// Seeks past the body without reading it, so the stream must support seeking.
			SourceStream.Position += iLength;
        }
        public static string read_STRING_ASCII(System.IO.Stream SourceStream) => ByteUtil.ByteArrayToAsciiString(read_STRING(SourceStream));
        public static string read_STRING_UTF8(System.IO.Stream SourceStream) => StringUtil.GetAsUtf8String(read_STRING(SourceStream));
        public static string peek_STRING_ASCII(System.IO.Stream SourceStream)
        {
			// Restores the position after reading so the next read sees the same string again.
			var  iCurOffset = SourceStream.Position;
			var ARR_btRead = read_STRING(SourceStream);

			SourceStream.Position = iCurOffset;
			return ByteUtil.ByteArrayToAsciiString(ARR_btRead);
        }
        #endregion
        #region _MemoryBuffers
        /// <summary>
        /// Bounded parsers over a managed array: they read only below iOffsetUpperBound, advance
        /// iOffset on success and return false with a zero or empty value when the data does not
        /// fit.
        /// </summary>
        public static bool consume_UINT32(out uint uValue, byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
		{
			if (iOffset + 4 > iOffsetUpperBound)
			{
				uValue = 0;
				return false;
			}

			uValue = (uint)((ARR_btSource[iOffset] << 24)
					| (ARR_btSource[iOffset + 1] << 16)
					| (ARR_btSource[iOffset + 2] << 8)
					| ARR_btSource[iOffset + 3]);
			iOffset += 4;

			return true;
        }
		public static bool consume_WORD(out ushort wValue, byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
		{
			if (iOffset + 2 > iOffsetUpperBound)
			{
				wValue = 0;
				return false;
			}

			wValue = (ushort)((ARR_btSource[iOffset] << 8)
				| ARR_btSource[iOffset + 1]);
            iOffset += 2;

			return true;
        }
        public static bool consume_BYTE(out byte btValue, byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
		{
			if (iOffset + 1 > iOffsetUpperBound)
			{
				btValue = 0;
				return false;
			}

			btValue = ARR_btSource[iOffset];
            iOffset += 1;

			return true;
        }
        public static bool consume_STRING(out byte[] ARR_btValue, byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
		{
			// When the prefix is read but the body does not fit, iOffset has already moved past
			// the 4-byte prefix.
			if (!consume_UINT32(out var uLength, ARR_btSource, ref iOffset, iOffsetUpperBound)
				|| ((iOffsetUpperBound - iOffset) < uLength) /* Length overflow! */
				|| uLength > int.MaxValue/* Inappropriate */)
			{
				ARR_btValue = Array.Empty<byte>();
				return false;
			}

			if (uLength > 0)
			{
				ARR_btValue = new byte[uLength];
                System.Buffer.BlockCopy(ARR_btSource, iOffset, ARR_btValue, 0, (int)uLength);
			}
			else
				ARR_btValue = Array.Empty<byte>();

			// Example: bound 10, offset 0, prefix 00 00 00 05 moves to offset 4, copies 5 bytes
			// and ends at 9.
			iOffset += (int)uLength;
			return true;
        }
		public static bool consume_UTF8(out string strValue, byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
		{
			if (!consume_STRING(out var ARR_btString, ARR_btSource, ref iOffset, iOffsetUpperBound))
			{
				strValue = string.Empty;
				return false;
			}

			// An empty body gives string.Empty rather than decoding zero bytes.
			strValue = ARR_btString != null && ARR_btString.Length > 0
					 ? System.Text.Encoding.UTF8.GetString(ARR_btString)
					 : string.Empty;
			return true;
        }
		#endregion
		#endregion
		#endregion
	}
	public class IChBlobWriter
	{
		/// <summary>
		/// The write offset doubles as the content length; the buffer may be longer.
		/// </summary>
		public int Length { get => m_iWriteOffset; }
		private int m_iWriteOffset; // Offset(Length)

		#region Operations
		/// <summary>
		/// Resets only the offset; the buffer and its old bytes stay and are overwritten by later
		/// writes.
		/// </summary>
		public void Empty() => m_iWriteOffset = 0;
        private void EnsureNextBytes(int iNextBytes)
        {
            // The buffer grows to exactly the needed size with no spare capacity, so a sequence of
            // small writes may reallocate each time.
            iNextBytes += m_iWriteOffset;
            if (iNextBytes > m_ARR_btSourceBlob.Length)
                Array.Resize(ref m_ARR_btSourceBlob, iNextBytes);
        }
		/// <summary>
		/// Returns the whole buffer, which can be longer than Length after Empty; use Detach for an
		/// exact-size array.
		/// </summary>
		public byte[] GetBytes() => m_ARR_btSourceBlob;
        public byte[] Detach()
        {
            byte[] ARR_btDetached = m_ARR_btSourceBlob;
            m_ARR_btSourceBlob    = Array.Empty<byte>();

            // Trims to the written length, so the caller gets exactly the bytes written; the
            // writer then starts over empty.
            if(ARR_btDetached.Length != m_iWriteOffset)
                Array.Resize(ref ARR_btDetached, m_iWriteOffset);

            m_iWriteOffset = 0;
            return ARR_btDetached;
        }

        public void write_UINT32(uint uValue)
        {
            EnsureNextBytes(4);
            // Big-endian: 258 is written as 00 00 01 02.
            m_ARR_btSourceBlob[m_iWriteOffset]
                = (byte)(uValue >> 24);
            m_ARR_btSourceBlob[m_iWriteOffset + 1]
                = (byte)(uValue >> 16);
            m_ARR_btSourceBlob[m_iWriteOffset + 2]
                = (byte)(uValue >>  8);
            m_ARR_btSourceBlob[m_iWriteOffset + 3]
                = (byte) uValue;
            m_iWriteOffset += 4;
        }
        public void write_BYTE(byte btValue)
        {
            EnsureNextBytes(1);
            m_ARR_btSourceBlob[m_iWriteOffset++] = btValue;
        }
        public void write_BYTES(byte[] ARR_btData)
        {
            if (ARR_btData != null)
            {
                var iSize = ARR_btData.Length;
                if (iSize > 0)
                {
                    EnsureNextBytes(iSize);
                    System.Buffer.BlockCopy(ARR_btData, 0, m_ARR_btSourceBlob, m_iWriteOffset, iSize);
                    m_iWriteOffset += iSize;
                }
            }
        }
        public void write_STRING(byte[] ARR_btData)
        {
            // A null array is written as a zero length with no body.
            int iSize = (ARR_btData != null ? ARR_btData.Length : 0);

            // Reserves room for prefix and body in one resize before the two writes.
            EnsureNextBytes(4 + iSize);
            write_UINT32((uint)iSize);
            write_BYTES(ARR_btData);
        }
        /// <summary>
        /// Always treated as unsigned.
        /// </summary>
        public void write_BIGNUM(byte[] ARR_btBigNum)
        {
            write_MPINT(ARR_btBigNum);
        }
        public void write_MPINT(byte[] ARR_btMpint, bool bIsUnsigned = true)
        {
            // An empty value is encoded as just a zero length.
            if(ARR_btMpint == null || ARR_btMpint.Length == 0)
            {
                write_UINT32(0);
                return;
            }

            // Signed values, or unsigned ones whose top bit is clear, are written as-is.
            if(!bIsUnsigned || ((ARR_btMpint[0] & 0x80) == 0))
            {
                write_STRING(ARR_btMpint);
                return;
            }

            // Unsigned with the top bit set gets a zero byte in front, e.g. [80] is written 00 00
            // 00 02 00 80.
            EnsureNextBytes(4 + (1 + ARR_btMpint.Length));
            write_UINT32((uint)(1 + ARR_btMpint.Length));
            write_BYTE(0);
            write_BYTES(ARR_btMpint);
        }
        public void write_STRING_ASCII(string strAsciiText) => write_STRING(ByteUtil.StringToAsciiByteArray(strAsciiText));
        public void write_STRING_UTF8(string strText) => write_STRING(StringUtil.GetAsUtf8Bytes(strText)); 

        public int write_ALIGN(int iAlignSize, Action<byte[], int, int> OnAlignCallback = null)
        {
            // iDiff runs from 1 to iAlignSize, and equals iAlignSize when already aligned, which
            // the test below treats as no padding; e.g. Length 13 with alignment 8 pads 3 bytes to
            // reach 16.
            var iDiff = iAlignSize - (Length % iAlignSize);

            if (iDiff > 0 && iDiff < iAlignSize)
            {
                // The callback fills the padding in place, receiving the buffer, the write offset
                // and the pad count.
                if (OnAlignCallback != null)
                {
                    EnsureNextBytes(iDiff);
                    OnAlignCallback(m_ARR_btSourceBlob, m_iWriteOffset, iDiff);
                    m_iWriteOffset += iDiff;
                    return iDiff;
                }
                else
                {
                    // Without a callback the padding is filled with bytes from
                    // CryptoHelper.GetRandomBytes.
                    write_BYTES(ValvoVia.Crypto.CryptoHelper.GetRandomBytes(iDiff));
                    return iDiff;
                }
            }

            return 0;
        }
        #endregion
        #region Declared Variable
        /// <summary>
        /// Starts empty and only grows through EnsureNextBytes; Detach swaps it back to an empty
        /// array.
        /// </summary>
        private byte[] m_ARR_btSourceBlob = System.Array.Empty<byte>();
        #endregion
    }
}
