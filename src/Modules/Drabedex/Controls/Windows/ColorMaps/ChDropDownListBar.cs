/*
 * A ContentControl whose default style comes from its own type key, and which exposes a
 * per-instance collection of extra UI elements through the SideControls dependency property.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Drabedex.Controls
{
    public class ChDropDownListBar : ContentControl
    {
        public static readonly DependencyProperty SideControlsProperty
            = DependencyProperty.Register("SideControls", typeof(ObservableCollection<UIElement>)
                , typeof(ChDropDownListBar));

        public ObservableCollection<UIElement> SideControls
        {
            get { return m_COLL_SideControls; }
        }

        ObservableCollection<UIElement> m_COLL_SideControls
            = new();

        public ChDropDownListBar()
        {
            this.DefaultStyleKey = typeof(ChDropDownListBar);
            // The per-instance collection is stored in the property so template bindings read the
            // same object that the getter returns.
            this.SetValue(SideControlsProperty, m_COLL_SideControls);
        }
    }
}
