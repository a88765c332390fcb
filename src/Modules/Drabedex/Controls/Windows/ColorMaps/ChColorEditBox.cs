/*
 * A user control for picking an opaque RGB color, combining an editable RGB text box inside
 * MainSplitButton with a drop-down RadColorEditor. The SelectedColor dependency property is the
 * shared state, and every path writes into it: text typed in the box, the color editor, or outside
 * bindings. OnPropertyChanged then forces full alpha, pushes the value to the editor and rewrites
 * the text box. The editor and its host grid are built lazily on the first drop-down opening and
 * reused after that.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ValvoVia;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ColorEditor;

namespace Drabedex.Controls
{
    /// <summary>
    /// Interaction logic for ChColorEditBox.xaml
    /// </summary>
    public partial class ChColorEditBox : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the default is the all-zero Color; OnPropertyChanged
        /// makes every stored value opaque.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register("SelectedColor"
            , typeof(Color), typeof(ChColorEditBox));

        public Color SelectedColor
        {
            get
            {
                return (Color)GetValue(SelectedColorProperty);
            }
            set
            {
                SetValue(SelectedColorProperty, value);
            }
        }

        /// <summary>
        /// Both stay null until the first DropDownOpening, so every use checks for null or uses ?.
        /// </summary>
        Grid m_CTRL_DropDownContentRootGrid;
        RadColorEditor m_CTRL_ColorEditor;

        /// <summary>
        /// Starts true and is toggled by the DropDownOpened and DropDownClosed handlers;
        /// MainSplitButton_Click reads it to decide whether to open the drop-down.
        /// </summary>
        bool m_bIsDropDownClosed = true;

        public ChColorEditBox()
        {
            InitializeComponent();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == SelectedColorProperty)
            {
                var newValue = (Color)e.NewValue;
                // A non-opaque value is replaced by its opaque copy, for example #80FF0000 becomes
                // #FFFF0000. Setting it re-enters this method with the opaque value, so this pass
                // returns and leaves the syncing to that nested call.
                if (newValue.A != 255)
                {
                    this.SelectedColor = Color.FromArgb(255
                        , newValue.R, newValue.G, newValue.B);
                    return;
                }

                // The inequality check breaks the loop with ColorEditor_SelectedColorChanged,
                // which writes the editor's color back into SelectedColor.
                if (this.m_CTRL_ColorEditor != null
                    && this.m_CTRL_ColorEditor.SelectedColor != newValue)
                {
                    this.m_CTRL_ColorEditor.SelectedColor = newValue;
                }
                SetRgbTextBox();
            }
        }

        /// <summary>
        /// The text box is found by searching MainSplitButton's visual children, so this does
        /// nothing until the template has produced it.
        /// </summary>
        void SetRgbTextBox()
        {
            var CTRL_RgbTextBox = this.MainSplitButton
                .FindChildByType<TextBox>();
            if (CTRL_RgbTextBox != null)
            {
                CTRL_RgbTextBox.Text = this.SelectedColor.ToRGBString();
            }
        }

        #region Event Handler [MainSplitButton] ______________________________

        private void MainSplitButton_Click(object sender, RoutedEventArgs e)
        {
            var CTRL_RgbTextBox = this.MainSplitButton
                .FindChildByType<TextBox>();
            if (CTRL_RgbTextBox != null)
            {
                // While the text box has focus, a click only moves focus to the button. That
                // raises RgbTextBox_LostFocus, which commits the typed text; the drop-down is not
                // opened.
                if (CTRL_RgbTextBox.IsFocused)
                {
                    this.MainSplitButton.Focus();
                }
                else
                if (this.m_bIsDropDownClosed)
                {
                    this.MainSplitButton.IsOpen = true;
                }
            }
        }

        private void MainSplitButton_DropDownOpening(object sender, RoutedEventArgs e)
        {
            // Runs only once; later openings reuse the editor and grid built here.
            if (this.m_CTRL_ColorEditor != null)
            {
                return;
            }

            // The alpha controls are hidden because this control only stores opaque colors. The
            // editor starts from the current SelectedColor.
            m_CTRL_ColorEditor = new Telerik.Windows.Controls.RadColorEditor()
            {
                AlphaSettingsVisibility = Visibility.Collapsed,
                SelectedColor = this.SelectedColor,
            };
            m_CTRL_ColorEditor.SelectedColorChanged
                += ColorEditor_SelectedColorChanged;
            m_CTRL_ColorEditor.Loaded += ColorEditor_Loaded;

            // The transparent background lets clicks on empty grid areas reach the MouseDown
            // handler. Focusable lets the grid take focus away from the text box.
            this.m_CTRL_DropDownContentRootGrid = new Grid()
            {
                Background = new SolidColorBrush(Colors.Transparent),
                Focusable = true,
                FocusVisualStyle = null,
            };
            this.m_CTRL_DropDownContentRootGrid.Children.Add(m_CTRL_ColorEditor);
            this.m_CTRL_DropDownContentRootGrid.MouseDown
                += DropDownContentRootGrid_MouseDown;
            this.MainSplitButton.DropDownContent = m_CTRL_DropDownContentRootGrid;
        }

        private void MainSplitButton_DropDownOpened(object sender, RoutedEventArgs e)
        {
            this.m_bIsDropDownClosed = false;
            // Focus is moved to the grid 50 ms after opening, from a queued dispatcher callback
            // rather than directly in this handler.
            Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(50);
                this.m_CTRL_DropDownContentRootGrid?.Focus();
            });
        }

        private void MainSplitButton_DropDownClosed(object sender, RoutedEventArgs e)
        {
            this.m_bIsDropDownClosed = true;
        }
        #endregion

        #region Event Handler [RgbTextBox] ___________________________________

        /// <summary>
        /// Enter and Escape both leave the box by moving focus to the button, so both commit the
        /// text through LostFocus; Escape does not discard the edit.
        /// </summary>
        private void RgbTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                case Key.Escape:
                    {
                        e.Handled = true;
                        this.MainSplitButton.Focus();
                    }
                    break;
                default:
                    break;
            }
        }

        private void RgbTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the text box closes any open drop-down. SelectAll is queued on the
            // dispatcher instead of being called inside this focus event.
            this.MainSplitButton.IsOpen = false;

            Dispatcher.InvokeAsync(() =>
            {
                (sender as TextBox).SelectAll();
            });
        }

        private void RgbTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var strRGBString = (sender as TextBox)?.Text;

            var newColor = strRGBString.ToColorFromRGBString();
            // Text that does not parse falls back to the current color. The box then gets
            // rewritten with the old value instead of keeping the bad input.
            if (newColor == null)
            {
                newColor = this.SelectedColor;
            }
            if (newColor.Value.A != 255)
            {
                newColor = Color.FromArgb(255, newColor.Value.R
                    , newColor.Value.G, newColor.Value.B);
            }

            // When the color is unchanged, assigning it would raise no property change, so the
            // text is restored to its formatted form here instead.
            if (this.SelectedColor != newColor)
            {
                this.SelectedColor = newColor.Value;
            }
            else
            {
                SetRgbTextBox();
            }
        }
        #endregion Event Handler [RgbTextBox]

        #region Event Handler [ColorEditor] __________________________________
        /// <summary>
        /// Finds the TextBlock whose text is exactly "#" and hides its parent Grid, then collapses
        /// the first RadComboBox inside the editor. Both searches do nothing if the element is not
        /// found.
        /// </summary>
        private void ColorEditor_Loaded(object sender, RoutedEventArgs e)
        {
            var CTRL_HexValueIndicationTextBlock = ((RadColorEditor)sender)
                .ChildrenOfType<TextBlock>()
                .FirstOrDefault(c => c.Text == "#");
            if (CTRL_HexValueIndicationTextBlock != null)
            {
                var CTRL_HexValueIndicationGrid = CTRL_HexValueIndicationTextBlock
                    .ParentOfType<Grid>();
                if (CTRL_HexValueIndicationGrid != null)
                {
                    CTRL_HexValueIndicationGrid.Visibility = Visibility.Hidden;
                }
            }

            var CTRL_slider = ((RadColorEditor)sender).FindChildByType<RadComboBox>();
            if (CTRL_slider != null)
            {
                CTRL_slider.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Forwards every editor change into SelectedColor; OnPropertyChanged then updates the text
        /// box.
        /// </summary>
        private void ColorEditor_SelectedColorChanged(object sender
            , Telerik.Windows.Controls.ColorEditor.ColorChangeEventArgs e)
        {
            if (this.m_CTRL_ColorEditor != null)
            {
                this.SelectedColor = this.m_CTRL_ColorEditor.SelectedColor;
            }
        }
        #endregion Event Handler [ColorEditor]

        #region Event Handler [DropDownContentRootGrid] ______________________
        /// <summary>
        /// Clicking anywhere in the drop-down content puts focus on the host grid.
        /// </summary>
        private void DropDownContentRootGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.m_CTRL_DropDownContentRootGrid?.Focus();
        }
        #endregion Event Handler [DropDownContentRootGrid]
    }
}
