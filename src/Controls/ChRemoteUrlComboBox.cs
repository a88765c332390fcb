/*
 * Provides an editable combo box listing recent sessions, with an address-type drop-down and an
 * editable text box taken from its template by part name. OnApplyTemplate fills the type drop-down
 * and hooks its events. Picking a recent session sets the type from that session's scheme, and
 * each type change recomputes the placeholder and watermark. Changes the code makes itself briefly
 * turn off hit testing on the type drop-down, so AddressTypeChanged is raised only for selections
 * the user makes. Enter, Shift+Tab and Shift/Ctrl+Down in the text box are turned into ExecuteUrl
 * and into opening the drop-downs.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using Telerik.Windows.Controls;
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets;

namespace Drabedex.Controls
{
    public class ChRemoteUrlComboBox : RadComboBox
    {
        public static readonly DependencyProperty InitialBorderOpacityProperty = DependencyProperty.Register("InitialBorderOpacity", typeof(double), typeof(ChRemoteUrlComboBox));
        public static readonly DependencyProperty InlineButtonIconProperty = DependencyProperty.Register("InlineButtonIcon", typeof(string), typeof(ChRemoteUrlComboBox));
        public static readonly DependencyProperty InlineButtonToolTipProperty = DependencyProperty.Register("InlineButtonToolTip", typeof(string), typeof(ChRemoteUrlComboBox));
        public static readonly DependencyProperty InlineButtonCommandProperty = DependencyProperty.Register("InlineButtonCommand", typeof(ICommand), typeof(ChRemoteUrlComboBox));
        public static readonly DependencyProperty InlineButtonCommandParameterProperty = DependencyProperty.Register("InlineButtonCommandParameter", typeof(object), typeof(ChRemoteUrlComboBox));
        /// <summary>
        /// Defaults to Collapsed; text edits and UpdatePlaceholderText set it to Visible only when
        /// EmptyText is non-empty and Text is empty.
        /// </summary>
        public static readonly DependencyProperty WatermarkVisibilityProperty = DependencyProperty.Register("WatermarkVisibility", typeof(Visibility), typeof(ChRemoteUrlComboBox), new FrameworkPropertyMetadata(Visibility.Collapsed));

        public double InitialBorderOpacity { get => (double)GetValue(InitialBorderOpacityProperty); set => SetValue(InitialBorderOpacityProperty, value); }
        public string InlineButtonIcon { get => (string)GetValue(InlineButtonIconProperty); set => SetValue(InlineButtonIconProperty, value); }
        public string InlineButtonToolTip { get => (string)GetValue(InlineButtonToolTipProperty); set => SetValue(InlineButtonToolTipProperty, value); }
        public ICommand InlineButtonCommand { get => (ICommand)GetValue(InlineButtonCommandProperty); set => SetValue(InlineButtonCommandProperty, value); }
        public object InlineButtonCommandParameter { get => GetValue(InlineButtonCommandParameterProperty); set => SetValue(InlineButtonCommandParameterProperty, value); }
        public Visibility WatermarkVisibility { get => (Visibility)GetValue(WatermarkVisibilityProperty); set => SetValue(WatermarkVisibilityProperty, value); }

        public event EventHandler ExecuteUrl;
        public event EventHandler AddressTypeChanged;
        public event EventHandler AddressTypeDropDownClosed;

        private bool m_bAutoPlaceholderText = true;
        /// <summary>
        /// Any assignment clears EmptyText, whether the value is true or false; when false,
        /// UpdatePlaceholderText returns early, so the placeholder stays empty unless set
        /// elsewhere.
        /// </summary>
        public bool AutoPlaceholderText
        {
            get => m_bAutoPlaceholderText;
            set
            {
                m_bAutoPlaceholderText = value;
                this.EmptyText = string.Empty;
            }
        }

        /// <summary>
        /// Item of the address-type drop-down that pairs a supported scheme with its scheme string
        /// and display name; ToString returns the display name, which is the text the drop-down
        /// shows. A scheme outside the six handled cases throws ArgumentException.
        /// </summary>
        private class IChAddressTypeItem
        {
            public string UrlScheme { get; private set; }
            public string UrlHeader { get => (this.UrlScheme + "://"); }
            public string DisplayName { get; private set; }

            public IChAddressTypeItem(EnumSupportedUrlScheme enUrlScheme)
            {
                switch (enUrlScheme)
                {
                    case EnumSupportedUrlScheme.AddressBook:
                        this.UrlScheme = "ab";
                        break;
                    case EnumSupportedUrlScheme.SSH:
                        this.UrlScheme = "ssh";
                        break;
                    case EnumSupportedUrlScheme.TELNET:
                        this.UrlScheme = "telnet";
                        break;
                    case EnumSupportedUrlScheme.TCPDirect:
                        this.UrlScheme = "tcp";
                        break;
                    case EnumSupportedUrlScheme.SerialDevice:
                        this.UrlScheme = "serial";
                        break;
                    case EnumSupportedUrlScheme.WinPTY:
                        this.UrlScheme = "winpty";
                        break;
                    default:
                        throw new ArgumentException();
                }

                this.DisplayName = IChUrlScheme.ToDisplayName(this.UrlScheme);
            }

            public override string ToString()
            {
                return this.DisplayName;
            }
        }

        /// <summary>
        /// The array order is the order of the drop-down, and index 0 (address book) is the type
        /// used when no session is selected; these scheme strings are the ones
        /// UpdatePlaceholderText switches on, so the two must stay in step.
        /// </summary>
        IChAddressTypeItem[] m_ARR_AddressTypeItems = new IChAddressTypeItem[]
        {
            new IChAddressTypeItem(EnumSupportedUrlScheme.AddressBook),
            new IChAddressTypeItem(EnumSupportedUrlScheme.SSH),
            new IChAddressTypeItem(EnumSupportedUrlScheme.TELNET),
            new IChAddressTypeItem(EnumSupportedUrlScheme.TCPDirect),
            new IChAddressTypeItem(EnumSupportedUrlScheme.SerialDevice),
            new IChAddressTypeItem(EnumSupportedUrlScheme.WinPTY)
        };

        public ChRemoteUrlComboBox()
        {
            this.DefaultStyleKey = typeof(ChRemoteUrlComboBox);
            // The list is the recent sessions, and index -1 makes the box start with nothing
            // selected.
            this.ItemsSource = App.HomeFolderManager.RecentSessionList;
            this.SelectedIndex = -1;
        }

        /// <summary>
        /// A new list can change what the placeholder should show, so it is recomputed.
        /// </summary>
        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            this.UpdatePlaceholderText();
        }

        public RadComboBox GetAddressTypeComboBox() => this.FindChildByName("PART_AddrTypeComboBox") as RadComboBox;
        public TextBox GetEditableTextBox() => this.FindChildByName("PART_EditableTextBox") as TextBox;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            {
                RadComboBox rcbAddressType = this.GetAddressTypeComboBox();
                // The null ItemsSource check keeps a drop-down that is already filled from being
                // filled and hooked again.
                if ((rcbAddressType != null) && (rcbAddressType.ItemsSource == null))
                {
                    rcbAddressType.ItemsSource = m_ARR_AddressTypeItems;
                    // An already selected recent session sets the type from its scheme; otherwise
                    // the first item (address book) is chosen.
                    if (this.SelectedItem is IChSessionUrlItem selectedItem)
                        this.SetAddressType(selectedItem.UrlScheme);
                    else
                        rcbAddressType.SelectedIndex = 0;

                    rcbAddressType.DropDownClosed += AddressTypeComboBox_DropDownClosed;
                    rcbAddressType.SelectionChanged += AddressTypeComboBox_SelectionChanged;

                    this.UpdatePlaceholderText();
                }
            }

            {
                TextBox tbEditable = this.GetEditableTextBox();
                if (tbEditable != null)
                    tbEditable.TextChanged += EditableTextBox_TextChanged;
            }
        }

        private void EditableTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // With the drop-down closed, typing text that differs from the selected session
            // detaches that session; the text is saved before SelectedItem is cleared and written
            // back, so the typed text survives the deselection.
            if (!this.IsDropDownOpen)
            {
                if ((this.SelectedItem is IChSessionUrlItem selectedItem) && (selectedItem.ToString() != this.Text))
                {
                    string strText = this.Text;
                    this.SelectedItem = null;
                    this.Text = strText;
                }
            }

            if (!string.IsNullOrEmpty(this.EmptyText) && string.IsNullOrEmpty(this.Text))
                WatermarkVisibility = Visibility.Visible;
            else
                WatermarkVisibility = Visibility.Collapsed;
        }

        private void AddressTypeComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // When nobody handles AddressTypeDropDownClosed, focus goes back to this combo box.
            if (this.AddressTypeDropDownClosed != null)
                UIHelper.SafeEventHandlerCall(this.AddressTypeDropDownClosed, this, null);
            else
                this.Focus();
        }

        private void AddressTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdatePlaceholderText();

            // DoSetAddressType sets IsHitTestVisible to false while it selects, so the event is
            // raised only for selections the user makes.
            if ((sender as FrameworkElement)?.IsHitTestVisible ?? false)
                UIHelper.SafeEventHandlerCall(this.AddressTypeChanged, this, null);
        }

        private void UpdatePlaceholderText()
        {
            // Returns early when automatic placeholders are off or the template part is not yet
            // present.
            if (!m_bAutoPlaceholderText || (this.GetAddressTypeComboBox() == null))
                return;

            string strPlaceholderText = string.Empty;
            switch (this.GetAddressTypeAsUrlScheme())
            {
                case "ab":
                    strPlaceholderText = "address book entry path";
                    break;
                case "ssh":
                case "telnet":
                case "tcp":
                    strPlaceholderText = $"server address (userid@server.addr)";
                    break;
                case "serial":
                    strPlaceholderText = $"port number or name (ex. 1, COM1, UART2)";
                    break;
                case "winpty":
                    // The winpty text depends on IsEnabled: a disabled box shows that the default
                    // interpreter will be used.
                    strPlaceholderText = this.IsEnabled ? "console program file path" : "default command-line interpreter";
                    break;
                default:
                    // GetAddressTypeAsUrlScheme returns an empty string when no type is selected,
                    // and that lands here and throws.
                    throw new ArgumentException();
            }

            this.EmptyText = strPlaceholderText;

            this.WatermarkVisibility = (string.IsNullOrEmpty(this.Text) && !string.IsNullOrEmpty(strPlaceholderText)) ?
                Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            // Choosing a recent session moves the type drop-down to that session's scheme before
            // the base class handles the selection.
            if (this.SelectedItem is IChSessionUrlItem selectedItem)
                this.DoSetAddressType(selectedItem.UrlScheme, true);

            base.OnSelectionChanged(e);
        }

        /// <summary>
        /// Returns false, leaving the selection unchanged, when the template part is missing or no
        /// item has the given scheme. The IsHitTestVisible toggle around the assignment marks the
        /// change as made by the code for AddressTypeComboBox_SelectionChanged.
        /// </summary>
        private bool DoSetAddressType(string strUrlScheme, bool bSuppressEvent)
        {
            RadComboBox cbAddrType = this.GetAddressTypeComboBox();
            if (cbAddrType != null)
            {
                foreach (IChAddressTypeItem item in m_ARR_AddressTypeItems)
                {
                    if (item.UrlScheme == strUrlScheme)
                    {
                        cbAddrType.IsHitTestVisible = false;
                        cbAddrType.SelectedItem = item;
                        cbAddrType.IsHitTestVisible = true;
                        return true;
                    }
                }
            }

            return false;
        }

        public bool SetAddressType(string strUrlScheme) => this.DoSetAddressType(strUrlScheme, false);

        /// <summary>
        /// Returns an empty string when the template is not applied or no type is selected.
        /// </summary>
        public string GetAddressTypeAsUrlScheme()
        {
            if (this.GetAddressTypeComboBox()?.SelectedItem is IChAddressTypeItem item)
                return item.UrlScheme;
            return string.Empty;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Only keys that come from the inner text box are intercepted; every other key goes to
            // the base class.
            if (e.OriginalSource == this.GetEditableTextBox())
            {
                switch (e.Key)
                {
                    // Enter raises ExecuteUrl and is consumed, so the combo box itself never
                    // receives it.
                    case Key.Enter:
                        {
                            UIHelper.SafeEventHandlerCall(this.ExecuteUrl, this, null);

                            e.Handled = true;
                        }
                        return;
                    case Key.Tab:
                        // Shift+Tab opens the address-type drop-down instead of moving focus back;
                        // plain Tab falls through to the base class.
                        if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
                        {
                            if (this.GetAddressTypeComboBox() is RadComboBox cbAddrType)
                                cbAddrType.IsDropDownOpen = true;

                            e.Handled = true;
                            return;
                        }
                        break;
                    case Key.Down:
                        // The modifiers must be exactly Shift or exactly Control, so
                        // Ctrl+Shift+Down and plain Down fall through to the base class, while
                        // these two open the recent-session list.
                        if ((e.KeyboardDevice.Modifiers == ModifierKeys.Shift) || (e.KeyboardDevice.Modifiers == ModifierKeys.Control))
                        {
                            this.IsDropDownOpen = true;
                            e.Handled = true;
                            return;
                        }
                        break;
                }
            }

            base.OnPreviewKeyDown(e);
        }
    }
}
