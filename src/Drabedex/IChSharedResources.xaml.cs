using System.Windows;
using System.Windows.Media;

namespace Drabedex
{
    /// <summary>
    /// The brushes and styles that App.SharedResources hands out (IChSharedResources.xaml).
    /// </summary>
    public partial class IChSharedResources : ResourceDictionary
    {
        public IChSharedResources()
        {
            InitializeComponent();
        }

        public FontFamily DefaultFontFamily => (FontFamily)this[nameof(DefaultFontFamily)];
        public double DefaultFontSize => (double)this[nameof(DefaultFontSize)];

        public Brush PrimaryForegroundBrush => (Brush)this[nameof(PrimaryForegroundBrush)];
        public Brush PrimarySolidBackgroundBrush => (Brush)this[nameof(PrimarySolidBackgroundBrush)];
        public Brush PrimarySolidBorderBrush => (Brush)this[nameof(PrimarySolidBorderBrush)];
        public Brush DisabledForegroundBrush => (Brush)this[nameof(DisabledForegroundBrush)];
        public Brush DisabledBackgroundBrush => (Brush)this[nameof(DisabledBackgroundBrush)];
        public Brush AccentControlForegroundBrush => (Brush)this[nameof(AccentControlForegroundBrush)];
        public Brush AccentSelectedBrush => (Brush)this[nameof(AccentSelectedBrush)];
        public Brush NearTransparentBrush => (Brush)this[nameof(NearTransparentBrush)];
        public Brush OverlayBrush => (Brush)this[nameof(OverlayBrush)];

        public Style TextIconMenuItemStyle => (Style)this[nameof(TextIconMenuItemStyle)];
        public Style TextIconMenuItemGroupLabelStyle => (Style)this[nameof(TextIconMenuItemGroupLabelStyle)];
        public Style PropertyGrid_SubHeaderLabelStyle => (Style)this[nameof(PropertyGrid_SubHeaderLabelStyle)];
        public Style SimpleVerticalGridSplitterStyle => (Style)this[nameof(SimpleVerticalGridSplitterStyle)];
        public Style InlineDialogPane_PopupWindowStyle => (Style)this[nameof(InlineDialogPane_PopupWindowStyle)];
    }
}
