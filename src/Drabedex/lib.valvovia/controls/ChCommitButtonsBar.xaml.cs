/*
 * Shows a row of commit buttons, with an Ok/Yes/Retry slot, a No slot and a Cancel slot, chosen by
 * the CommitButtons dependency property. Changing that property rebuilds LayoutRootGrid's children
 * through SetButtons. SetButtons reuses up to three cached RadButton instances, binds their
 * content and enabled state to the bar's own properties, then lays them out in equal star columns
 * split by fixed gaps. On resize, the bar switches between a centered layout and a stretched one
 * with a narrower button style. A click becomes an EnumCommit for the current set and goes to a
 * registered callback, or else to the nearest visual-tree ancestor implementing
 * IIChCommitButtonsHandler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace ValvoVia.Controls
{
    public partial class ChCommitButtonsBar : UserControl
    {



        #region === DefinedTypes, EnumTypes, Interfaces ===

        /// <summary>
        /// Result reported to the callback or handler when a button is clicked or a key is mapped;
        /// which value a slot yields depends on the active button set.
        /// </summary>
        public enum EnumCommit
        {
            Ok,
            Cancel,
            Yes,
            No,
            Retry,
        }

        /// <summary>
        /// None is value 0 and therefore the default of CommitButtons. SetButtons treats None like
        /// Ok and rewrites the property to Ok.
        /// </summary>
        public enum EnumCommitButtonSet
        {
            None = 0,
            YesNo,
            OkCancel,
            RetryCancel,
            YesNoCancel,
            Ok,
        }

        /// <summary>
        /// Found by walking up the visual tree from the bar; it receives clicks only while no
        /// callback was registered through SetCommitCallback.
        /// </summary>
        public interface IIChCommitButtonsHandler
        {
            void HandleCommitButtonClick(EnumCommit enCommit);
        }

        #endregion// === DefinedTypes, EnumTypes, Interfaces ===



        #region === Constants, Static Variables ===

        /// <summary>
        /// Width of each gap column between buttons. It is also part of the minimum-width estimate
        /// in IsStretchedBarLayout.
        /// </summary>
        private const double _CONST_dButtonsGapWidth = 4.0f;

        #endregion


        #region === Properties ===

        public EnumCommitButtonSet CommitButtons
        {
            get { return (EnumCommitButtonSet)GetValue(CommitButtonsProperty); }
            set { SetValue(CommitButtonsProperty, value); }
        }
        /// <summary>
        /// Registered without metadata, so the initial value is None. Because the default raises no
        /// change notification, no buttons exist until this property is set.
        /// </summary>
        public static readonly DependencyProperty CommitButtonsProperty =
             DependencyProperty.Register("CommitButtons",
                 typeof(EnumCommitButtonSet), typeof(ChCommitButtonsBar));



        public object OkButtonContent
        {
            get { return GetValue(OkButtonContentProperty); }
            set { SetValue(OkButtonContentProperty, value); }
        }
        /// <summary>
        /// Bound one-way to the first button's Content in every set, so it overrides the literal
        /// text chosen in SetButtons.
        /// </summary>
        public static readonly DependencyProperty OkButtonContentProperty =
             DependencyProperty.Register("OkButtonContent",
                 typeof(object), typeof(ChCommitButtonsBar), new PropertyMetadata("Ok"));



        public bool IsOkButtonEnabled
        {
            get { return (bool)GetValue(IsOkButtonEnabledProperty); }
            set { SetValue(IsOkButtonEnabledProperty, value); }
        }
        /// <summary>
        /// Bound one-way to the first button's IsEnabled.
        /// </summary>
        public static readonly DependencyProperty IsOkButtonEnabledProperty =
             DependencyProperty.Register("IsOkButtonEnabled",
                 typeof(bool), typeof(ChCommitButtonsBar), new PropertyMetadata(true));



        public object NoButtonContent
        {
            get { return GetValue(NoButtonContentProperty); }
            set { SetValue(NoButtonContentProperty, value); }
        }
        /// <summary>
        /// Bound to the No button, which exists only in the YesNoCancel set.
        /// </summary>
        public static readonly DependencyProperty NoButtonContentProperty =
             DependencyProperty.Register("NoButtonContent",
                 typeof(object), typeof(ChCommitButtonsBar), new PropertyMetadata("No"));



        public object CancelButtonContent
        {
            get { return GetValue(CancelButtonContentProperty); }
            set { SetValue(CancelButtonContentProperty, value); }
        }
        /// <summary>
        /// Bound to the Cancel-slot button, which YesNo, OkCancel, RetryCancel and YesNoCancel
        /// create.
        /// </summary>
        public static readonly DependencyProperty CancelButtonContentProperty =
             DependencyProperty.Register("CancelButtonContent",
                 typeof(object), typeof(ChCommitButtonsBar), new PropertyMetadata("Cancel"));



        public bool IsCancelButtonEnabled
        {
            get { return (bool)GetValue(IsCancelButtonEnabledProperty); }
            set { SetValue(IsCancelButtonEnabledProperty, value); }
        }
        /// <summary>
        /// Bound one-way to the Cancel-slot button's IsEnabled.
        /// </summary>
        public static readonly DependencyProperty IsCancelButtonEnabledProperty =
             DependencyProperty.Register("IsCancelButtonEnabled",
                 typeof(bool), typeof(ChCommitButtonsBar), new PropertyMetadata(true));

        #endregion


        #region === Variables ===

        /// <summary>
        /// Each field holds the button for its slot, or null when the current set has no such slot.
        /// A non-null button is reused on the next rebuild instead of being recreated, so its Click
        /// handler is attached only once.
        /// </summary>
        private RadButton m_CTRL_OkButton       = null;
        private RadButton m_CTRL_NoButton       = null;
        private RadButton m_CTRL_CancelButton   = null;

        /// <summary>
        /// When non-null, this callback takes precedence over the visual-tree search in
        /// OnButtonClick.
        /// </summary>
        private Action<EnumCommit> m_FUNC_OnCommit;

        #endregion



        #region === Constructors, Destructors ===

        public ChCommitButtonsBar()
        {
            InitializeComponent();

            // event handlers
            this.SizeChanged += CommitButtonsBar_SizeChanged;
        }

        #endregion// === Constructors, Destructors ===



        #region === Methods ===

        /// <summary>
        /// Replaces any earlier callback. Passing null restores delivery to an ancestor
        /// IIChCommitButtonsHandler.
        /// </summary>
        public void SetCommitCallback(Action<EnumCommit> CommitCallback)
        {
            m_FUNC_OnCommit = CommitCallback;
        }

        #endregion// === Methods ===



        #region === System Event Handlers ===

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Only a change of the button set rebuilds the buttons; content and enabled changes
            // flow through bindings instead.
            if (e.Property == CommitButtonsProperty)
            {
                SetButtons(this.CommitButtons);
            }
        }

        private void CommitButtonsBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHorizontalAlignment();
        }

        #endregion// === System Event Handlers ===



        #region === Private Methods ===

        private void UpdateHorizontalAlignment()
        {
            Style buttonStyle;
            // Stretched when the bar is too narrow for the buttons at their normal style; the grid
            // then fills the width and buttons drop their minimum width.
            if (IsStretchedBarLayout())
            {
                this.LayoutRootGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
                buttonStyle = (Style)this.Resources["NoMinWidthButtonStyle"];
            }
            else
            {
                this.LayoutRootGrid.HorizontalAlignment = HorizontalAlignment.Center;
                buttonStyle = (Style)this.Resources["NormalButtonStyle"];
            }

            // Styles are reassigned to every child on each call, so a button created with
            // NormalButtonStyle switches style once the layout becomes stretched.
            foreach (FrameworkElement oneItem in this.LayoutRootGrid.Children)
            {
                oneItem.Style = buttonStyle;
            }
        }

        /// <summary>
        /// Estimates the needed width as 170 per button plus one gap between each pair. For 2
        /// buttons: 4 * 1 + 170 * 2 = 344, so an ActualWidth of 344 or less counts as stretched.
        /// With no children the gap term is -4, and the method returns false.
        /// </summary>
        public bool IsStretchedBarLayout()
        {
            double nMinTotalWidth = _CONST_dButtonsGapWidth * (this.LayoutRootGrid.Children.Count - 1);
            if (nMinTotalWidth < 0.0f)
            {
                return false;
            }

            foreach (FrameworkElement oneItem in this.LayoutRootGrid.Children)
            {
                nMinTotalWidth += 170;
            }

            return (this.ActualWidth <= nMinTotalWidth);
        }

        private void UpdateColumnLayout()
        {
            // update uniform column layout
            if (this.LayoutRootGrid.Children.Count > 1)
            {
                // A layout of n buttons needs 2n - 1 columns, with buttons at even indexes and
                // gaps at odd ones. For example, 3 buttons give 5 columns: buttons in 0, 2, 4 and
                // gaps in 1, 3. Columns and Grid.Column values are rebuilt only when that count
                // differs.
                if (LayoutRootGrid.ColumnDefinitions.Count != (LayoutRootGrid.Children.Count * 2) - 1)
                {
                    LayoutRootGrid.ColumnDefinitions.Clear();
                    for (int i = 0, nCount = LayoutRootGrid.Children.Count; i < nCount; ++i)
                    {
                        // The current column count is the index the button column added next will
                        // get, so each button lands on its own star column.
                        Grid.SetColumn(this.LayoutRootGrid.Children[i], LayoutRootGrid.ColumnDefinitions.Count);

                        // button column
                        LayoutRootGrid.ColumnDefinitions.Add(
                            new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                        // gap column
                        if (i + 1 < nCount)
                        {
                            LayoutRootGrid.ColumnDefinitions.Add(
                                new ColumnDefinition() { Width = new GridLength(_CONST_dButtonsGapWidth) });
                        }
                    }
                }
            }
            else
            {
                // With one button or none, no column definitions remain and the single child fills
                // the grid.
                LayoutRootGrid.ColumnDefinitions.Clear();
            }


            UpdateHorizontalAlignment();
        }


        private void SetButtons(EnumCommitButtonSet enButtonSet)
        {
            Object objOkContent = null, objNoContent = null, objCancelContent = null;
            // The switch reads the property rather than the parameter. The values picked here only
            // decide which slots are non-null, because the bindings below replace each button's
            // Content with the bar's matching content property.
            switch (this.CommitButtons)
            {
            case EnumCommitButtonSet.YesNo:
                objOkContent        = "Yes";
                objCancelContent    = "No";
                break;

            case EnumCommitButtonSet.OkCancel:
                objOkContent        = this.OkButtonContent;
                objCancelContent    = "Cancel";
                break;

            case EnumCommitButtonSet.RetryCancel:
                objOkContent        = "Retry";
                objCancelContent    = "Cancel";
                break;

            case EnumCommitButtonSet.YesNoCancel:
                objOkContent        = "Yes";
                objNoContent        = "No";
                objCancelContent    = "Cancel";
                break;

            default:
                objOkContent = this.OkButtonContent;
                // Reached for None and Ok. Setting None to Ok re-enters SetButtons once through
                // OnPropertyChanged. In that nested pass the property is already Ok, so assigning
                // Ok again raises no change and the recursion stops.
                this.CommitButtons = EnumCommitButtonSet.Ok;
                break;
            }

            // Children are cleared before EnsureButton re-adds them, which keeps the visual order
            // Ok, No, Cancel.
            this.LayoutRootGrid.Children.Clear();

            EnsureButton(ref m_CTRL_OkButton, objOkContent);
            if (m_CTRL_OkButton != null)
            {
                Binding bindingOkContent = new Binding("OkButtonContent");
                bindingOkContent.Mode = BindingMode.OneWay;
                bindingOkContent.Source = this;
                // One-way bindings with the bar as source let later changes to the content and
                // enabled properties update the live buttons without a rebuild.
                BindingOperations.SetBinding(m_CTRL_OkButton, RadButton.ContentProperty, bindingOkContent);

                Binding bindingOkEnabled = new Binding("IsOkButtonEnabled");
                bindingOkEnabled.Mode = BindingMode.OneWay;
                bindingOkEnabled.Source = this;
                BindingOperations.SetBinding(m_CTRL_OkButton, RadButton.IsEnabledProperty, bindingOkEnabled);
            }

            EnsureButton(ref m_CTRL_NoButton, objNoContent);
            if (m_CTRL_NoButton != null)
            {
                Binding bindingNoContent = new Binding("NoButtonContent");
                bindingNoContent.Mode = BindingMode.OneWay;
                bindingNoContent.Source = this;
                BindingOperations.SetBinding(m_CTRL_NoButton, RadButton.ContentProperty, bindingNoContent);
            }

            EnsureButton(ref m_CTRL_CancelButton, objCancelContent);
            if (m_CTRL_CancelButton != null)
            {
                Binding bindingCancelContent = new Binding("CancelButtonContent");
                bindingCancelContent.Mode = BindingMode.OneWay;
                bindingCancelContent.Source = this;
                BindingOperations.SetBinding(m_CTRL_CancelButton, RadButton.ContentProperty, bindingCancelContent);

                Binding bindingCancelEnabled = new Binding("IsCancelButtonEnabled");
                bindingCancelEnabled.Mode = BindingMode.OneWay;
                bindingCancelEnabled.Source = this;
                BindingOperations.SetBinding(m_CTRL_CancelButton, RadButton.IsEnabledProperty, bindingCancelEnabled);
            }



            // Column layout must follow the child changes above, because it sizes the columns from
            // the new child count.
            UpdateColumnLayout();
        }

        private RadButton CreateButton(Object objContent)
        {
            RadButton newButton = new RadButton();
            newButton.Content   = objContent;
            newButton.Style     = (Style)this.Resources["NormalButtonStyle"];
            newButton.Click     += OnButtonClick;

            // Adding to the grid here means EnsureButton must not add a newly created button a
            // second time.
            this.LayoutRootGrid.Children.Add(newButton);

            return newButton;
        }

        private void EnsureButton(ref RadButton TargetButton, Object objContent)
        {
            // A null content marks the slot as absent. The field is cleared, so OnButtonClick no
            // longer matches clicks against the old button.
            if (objContent == null)
            {
                TargetButton = null;
                return;
            }

            if (TargetButton == null)
            {
                TargetButton = CreateButton(objContent);
                return;
            }

            // A reused button was removed by Children.Clear in SetButtons, so it is added back
            // here.
            TargetButton.Content = objContent;
            this.LayoutRootGrid.Children.Add(TargetButton);
        }


        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Cancel is the fallback for any set not listed in the switches below.
            EnumCommit enCommit = EnumCommit.Cancel;

            if (sender == m_CTRL_OkButton)
            {
                // The first slot means Ok, Yes or Retry depending on the set.
                switch (this.CommitButtons)
                {
                case EnumCommitButtonSet.YesNo:                 enCommit = EnumCommit.Yes; break;
                case EnumCommitButtonSet.Ok:
                case EnumCommitButtonSet.OkCancel:              enCommit = EnumCommit.Ok; break;
                case EnumCommitButtonSet.RetryCancel:           enCommit = EnumCommit.Retry; break;
                case EnumCommitButtonSet.YesNoCancel:           enCommit = EnumCommit.Yes; break;
                }
            }
            else if (sender == m_CTRL_NoButton)
            {
                switch (this.CommitButtons)
                {
                case EnumCommitButtonSet.YesNo:                 enCommit = EnumCommit.No; break;
                case EnumCommitButtonSet.OkCancel:              enCommit = EnumCommit.Cancel; break;
                case EnumCommitButtonSet.RetryCancel:           enCommit = EnumCommit.Cancel; break;
                case EnumCommitButtonSet.YesNoCancel:              enCommit = EnumCommit.No; break;
                }
            }
            else
            {
                // The Cancel slot reports No in the YesNo set, because that set has no separate No
                // button.
                switch (this.CommitButtons)
                {
                case EnumCommitButtonSet.YesNo:                 enCommit = EnumCommit.No; break;

                case EnumCommitButtonSet.Ok:
                case EnumCommitButtonSet.OkCancel:
                case EnumCommitButtonSet.RetryCancel:
                case EnumCommitButtonSet.YesNoCancel:           enCommit = EnumCommit.Cancel; break;
                }
            }

            if (m_FUNC_OnCommit != null)
            {
                m_FUNC_OnCommit(enCommit);
            }
            else
            {
                CallParentCommitHandler(this, enCommit);
            }
        }

        static public void CallParentCommitHandler(DependencyObject depCallerObj, EnumCommit enCommit)
        {
            // The search starts at the caller itself and then climbs VisualTreeHelper parents. The
            // first object implementing the interface handles the result, and if none is found the
            // click is dropped.
            DependencyObject parentObject = depCallerObj;
            while (parentObject != null)
            {
                if (parentObject is IIChCommitButtonsHandler iihCaller)
                {
                    iihCaller.HandleCommitButtonClick(enCommit);
                    return;
                }

                parentObject = VisualTreeHelper.GetParent(parentObject);
            }
        }

        /// <summary>
        /// Maps the Enter key for a set. YesNoCancel is not listed and yields null.
        /// </summary>
        static public EnumCommit? KeyToCommit_ENTER(EnumCommitButtonSet enButtonSet)
        {
            switch (enButtonSet)
            {
            case EnumCommitButtonSet.YesNo:         return EnumCommit.Yes;
            case EnumCommitButtonSet.None:
            case EnumCommitButtonSet.OkCancel:
            case EnumCommitButtonSet.Ok:            return EnumCommit.Ok;
            case EnumCommitButtonSet.RetryCancel:   return EnumCommit.Retry;
            }

            return null;
        }

        /// <summary>
        /// Maps the Escape key. In the Ok-only set it reports Ok, since there is no Cancel button.
        /// RetryCancel and any other value fall through to Cancel.
        /// </summary>
        static public EnumCommit KeyToCommit_ESCAPE(EnumCommitButtonSet enButtonSet)
        {
            switch (enButtonSet)
            {
            case EnumCommitButtonSet.YesNo:         return EnumCommit.No;
            case EnumCommitButtonSet.Ok:            return EnumCommit.Ok;
            case EnumCommitButtonSet.None:
            case EnumCommitButtonSet.OkCancel:
            case EnumCommitButtonSet.YesNoCancel:
            default:                                return EnumCommit.Cancel;
            }
        }

        #endregion// === Private Methods ===
    }
}
