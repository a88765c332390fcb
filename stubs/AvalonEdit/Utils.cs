// Stand-in for ICSharpCode.AvalonEdit: ICSharpCode.AvalonEdit.Utils.PixelSnapHelpers (aligning to device pixels).
using System.Windows;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Utils
{
	public static class PixelSnapHelpers
	{
		/// <summary>The size of one device pixel in device-independent units.</summary>
		public static Size GetPixelSize(Visual visual)
		{
			PresentationSource source = PresentationSource.FromVisual(visual);
			if (source?.CompositionTarget != null)
			{
				Matrix matrix = source.CompositionTarget.TransformFromDevice;
				return new Size(matrix.M11, matrix.M22);
			}
			return new Size(1, 1);
		}

		/// <summary>Aligns a value to the middle of a pixel (for lines one pixel wide).</summary>
		public static double PixelAlign(double dValue, double dPixelSize) => dPixelSize * (Math.Round(dValue / dPixelSize + 0.5, MidpointRounding.AwayFromZero) - 0.5);

		public static Rect PixelAlign(Rect rect, Size pixelSize)
		{
			rect.X = PixelAlign(rect.X, pixelSize.Width);
			rect.Y = PixelAlign(rect.Y, pixelSize.Height);
			rect.Width = Round(rect.Width, pixelSize.Width);
			rect.Height = Round(rect.Height, pixelSize.Height);
			return rect;
		}

		/// <summary>Rounds a value to whole pixels.</summary>
		public static double Round(double dValue, double dPixelSize) => dPixelSize * Math.Round(dValue / dPixelSize, MidpointRounding.AwayFromZero);
	}
}
