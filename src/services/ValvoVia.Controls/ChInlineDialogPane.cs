/*
 * Hosts dialog content inline as a WPF ContentControl and exposes header, padding, width and
 * commit-button settings as dependency properties for its default style to bind. When the template
 * is applied, it hooks the preview mouse events of PART_ContentBorder so the content can be
 * dragged vertically through the border's TranslateTransform and snaps back on release. The button
 * handler and the move handler share m_dDragStartY: it is set on press, read while moving and
 * cleared on release. Keyboard preview handling sends Escape as Cancel and Enter/Space as Ok
 * through ChCommitButtonsBar.CallParentCommitHandler, and sends Tab through UIHelper navigation. A
 * progress ring is shown over PART_LayoutRootGrid, or deferred to Loaded when that part does not
 * exist yet.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace ValvoVia.Controls
{
   //#####################################################################################################################
   /// <summary>
   /// WPF template for an inline dialog that mimics a Windows dialog's default behavior: ENTER = Ok & ESC = Cancel so that
   /// user doesn't need to move the cursor to a button using the mouse. This pane displays contents inline versus the 
   /// standard Windows popup.
    /// </summary>
    //#####################################################################################################################
	public class ChInlineDialogPane : ContentControl
	{
      /// <summary>
      /// Properties registered without metadata take the type default: null for strings and
      /// templates, a zero Thickness, and 0.0 for HeaderMinHeight.
      /// </summary>
      public static readonly DependencyProperty HeaderIconProperty = DependencyProperty.Register("HeaderIcon", typeof(string), typeof(ChInlineDialogPane));
      public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(ChInlineDialogPane));
      public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(ChInlineDialogPane));
      public static readonly DependencyProperty HeaderPaddingProperty = DependencyProperty.Register("HeaderPadding", typeof(Thickness), typeof(ChInlineDialogPane));
      public static readonly DependencyProperty HeaderMinHeightProperty = DependencyProperty.Register("HeaderMinHeight", typeof(double), typeof(ChInlineDialogPane));
      public static readonly DependencyProperty ContentPaddingProperty = DependencyProperty.Register("ContentPadding", typeof(Thickness), typeof(ChInlineDialogPane));
      /// <summary>
      /// PositiveInfinity means the content width is not capped until a value is set.
      /// </summary>
      public static readonly DependencyProperty ContentMaxWidthProperty = DependencyProperty.Register("ContentMaxWidth", typeof(double), typeof(ChInlineDialogPane), new PropertyMetadata(double.PositiveInfinity));
      /// <summary>
      /// Raised by ContentBorder_MouseMove once the drag offset passes one pixel, and cleared when
      /// the button is released.
      /// </summary>
      public static readonly DependencyProperty IsContentDraggedProperty = DependencyProperty.Register("IsContentDragged", typeof(bool), typeof(ChInlineDialogPane), new PropertyMetadata(false));
      public static readonly DependencyProperty CommitButtonsProperty = DependencyProperty.Register("CommitButtons", typeof(ChCommitButtonsBar.EnumCommitButtonSet), typeof(ChInlineDialogPane), new PropertyMetadata(ChCommitButtonsBar.EnumCommitButtonSet.OkCancel));
      /// <summary>
      /// The CommitButtons setter compares against this exact "Ok" string to decide whether it may
      /// relabel the button.
      /// </summary>
      public static readonly DependencyProperty OkButtonContentProperty = DependencyProperty.Register("OkButtonContent", typeof(object), typeof(ChInlineDialogPane), new PropertyMetadata("Ok"));
      public static readonly DependencyProperty IsOkButtonEnabledProperty = DependencyProperty.Register("IsOkButtonEnabled", typeof(bool), typeof(ChInlineDialogPane), new PropertyMetadata(true));
      public static readonly DependencyProperty NoButtonContentProperty = DependencyProperty.Register("NoButtonContent", typeof(object), typeof(ChInlineDialogPane), new PropertyMetadata("No"));
      public static readonly DependencyProperty CancelButtonContentProperty = DependencyProperty.Register("CancelButtonContent", typeof(object), typeof(ChInlineDialogPane), new PropertyMetadata("Cancel"));
      public static readonly DependencyProperty IsCancelButtonEnabledProperty = DependencyProperty.Register("IsCancelButtonEnabled", typeof(bool), typeof(ChInlineDialogPane), new PropertyMetadata(true));
      public static readonly DependencyProperty PopupWindowStyleProperty = DependencyProperty.Register("PopupWindowStyle", typeof(Style), typeof(ChInlineDialogPane));

      #region Member variables
      /// <summary>
      /// Border from the template that receives the drag handlers; while it is null, dragging is
      /// disabled.
      /// </summary>
      private Border m_CTRL_ContentBorder;
      /// <summary>
      /// Pointer Y at press time, measured relative to the pane; a non-null value means a drag is
      /// in progress between button down and button up.
      /// </summary>
      private double? m_dDragStartY;
      #endregion

      public string HeaderIcon
      {
         get { return (string)GetValue(HeaderIconProperty); }
         set { SetValue(HeaderIconProperty, value); }
      }
      public string Header
      {
         get { return (string)GetValue(HeaderProperty); }
         set { SetValue(HeaderProperty, value); }
      }
      public DataTemplate HeaderTemplate
      {
         get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
         set { SetValue(HeaderTemplateProperty, value); }
      }
      public Thickness HeaderPadding
      {
         get { return (Thickness)GetValue(HeaderPaddingProperty); }
         set { SetValue(HeaderPaddingProperty, value); }
      }
      public double HeaderMinHeight
      {
         get { return (double)GetValue(HeaderMinHeightProperty); }
         set { SetValue(HeaderMinHeightProperty, value); }
      }
      public Thickness ContentPadding
      {
         get { return (Thickness)GetValue(ContentPaddingProperty); }
         set { SetValue(ContentPaddingProperty, value); }
      }
      public double ContentMaxWidth
      {
         get { return (double)GetValue(ContentMaxWidthProperty); }
         set { SetValue(ContentMaxWidthProperty, value); }
      }
      public bool IsContentDragged
      {
         get { return (bool)GetValue(IsContentDraggedProperty); }
         set { SetValue(IsContentDraggedProperty, value); }
      }
      public ChCommitButtonsBar.EnumCommitButtonSet CommitButtons
      {
         get { return (ChCommitButtonsBar.EnumCommitButtonSet)GetValue(CommitButtonsProperty); }
         set
         {
            SetValue(CommitButtonsProperty, value);
            // XAML attributes and bindings set CommitButtonsProperty through SetValue directly, so
            // this switch runs only for assignments made through this property in code.
            switch (value)
            {
               case ChCommitButtonsBar.EnumCommitButtonSet.YesNo:
               case ChCommitButtonsBar.EnumCommitButtonSet.YesNoCancel:
                  // Only the untouched default label is replaced. For example, YesNo turns "Ok"
                  // into "Yes", but a custom "Save" stays as it is. Switching back to OkCancel
                  // does not restore "Ok".
                  if (OkButtonContent as string == "Ok")
                     OkButtonContent = "Yes";
                  break;
               case ChCommitButtonsBar.EnumCommitButtonSet.RetryCancel:
                  if (OkButtonContent as string == "Ok")
                     OkButtonContent = "Retry";
                  break;
            }
         }
      }
      public object OkButtonContent
      {
         get { return GetValue(OkButtonContentProperty); }
         set { SetValue(OkButtonContentProperty, value); }
      }
      public bool IsOkButtonEnabled
      {
         get { return (bool)GetValue(IsOkButtonEnabledProperty); }
         set { SetValue(IsOkButtonEnabledProperty, value); }
      }
      public object NoButtonContent
      {
         get { return GetValue(NoButtonContentProperty); }
         set { SetValue(NoButtonContentProperty, value); }
      }
      public object CancelButtonContent
      {
         get { return GetValue(CancelButtonContentProperty); }
         set { SetValue(CancelButtonContentProperty, value); }
      }
      public bool IsCancelButtonEnabled
      {
         get { return (bool)GetValue(IsCancelButtonEnabledProperty); }
         set { SetValue(IsCancelButtonEnabledProperty, value); }
      }
      public Grid LayoutRootGrid
      {
         // Looked up on each access; returns null before the template is applied or when the part
         // is missing or is not a Grid.
         get { return GetTemplateChild("PART_LayoutRootGrid") as Grid; }
      }

      #region Control properties
      public Style PopupWindowStyle
      {
         get { return (Style)GetValue(PopupWindowStyleProperty); }
         set { SetValue(PopupWindowStyleProperty, value); }
      }
      #endregion

      // to override our implicit styling
      public ChInlineDialogPane()
      {
         // Points the default style lookup at this type, so the theme style for ChInlineDialogPane
         // is used instead of the plain ContentControl style.
         DefaultStyleKey = typeof(ChInlineDialogPane); 
      }
      public override void OnApplyTemplate()
      {
         base.OnApplyTemplate();
         // Detaches from the previous border when the template is re-applied, so no stale border
         // keeps handlers and the new one does not get them twice.
         if (m_CTRL_ContentBorder != null)
         {
            m_CTRL_ContentBorder.PreviewMouseLeftButtonDown -= ChInlineDialogPane_MouseLeftButtonEvent;
            m_CTRL_ContentBorder.PreviewMouseLeftButtonUp -= ChInlineDialogPane_MouseLeftButtonEvent;
            m_CTRL_ContentBorder.PreviewMouseMove -= ContentBorder_MouseMove;
         }
         m_CTRL_ContentBorder = GetTemplateChild("PART_ContentBorder") as Border;
         if (m_CTRL_ContentBorder != null)
         {
            m_CTRL_ContentBorder.PreviewMouseLeftButtonDown += ChInlineDialogPane_MouseLeftButtonEvent;
            m_CTRL_ContentBorder.PreviewMouseLeftButtonUp += ChInlineDialogPane_MouseLeftButtonEvent;
            m_CTRL_ContentBorder.PreviewMouseMove += ContentBorder_MouseMove;
         }
			// Gives the pane itself keyboard focus, which the Enter/Space branch of
			// OnPreviewKeyDown checks for.
			UIHelper.DispatchToUI(this, () => { Focus(); });
      }
      /// <summary>
      /// Handles both button down and button up, told apart by e.LeftButton. Down records the start
      /// point and captures the mouse to the border, so moves and the release still arrive outside
      /// it. Up releases capture and resets the offset to zero.
      /// </summary>
      private void ChInlineDialogPane_MouseLeftButtonEvent(object sender, MouseButtonEventArgs e)
      {
         // && binds tighter than ||, so dragging is off when the border is missing, or when the
         // content stretches vertically and no BorderBrush is set.
         if (m_CTRL_ContentBorder == null || VerticalContentAlignment == VerticalAlignment.Stretch && BorderBrush == null)
            return;

         if (e.LeftButton == MouseButtonState.Pressed)
         {
            // A press on the border itself always starts a drag; a press on anything inside it
            // needs CanDragDialog's approval.
            if (e.Source != m_CTRL_ContentBorder && !CanDragDialog(sender, e))
               return;

            // Measured against the pane, which does not move, rather than against the translated
            // border, whose coordinates shift as it is dragged.
            m_dDragStartY = e.GetPosition(this).Y;
            Mouse.Capture(m_CTRL_ContentBorder, CaptureMode.Element);
         }
         else if (m_dDragStartY.HasValue)
         {
            Mouse.Capture(m_CTRL_ContentBorder, CaptureMode.None);
            m_dDragStartY = null;

            // Dragging works only if the template gives the border a TranslateTransform as its
            // RenderTransform; otherwise press and release do nothing visible.
            TranslateTransform TranslateTransform = m_CTRL_ContentBorder.RenderTransform as TranslateTransform;
            if (TranslateTransform != null)
            {
               // An offset of exactly zero means the press never moved, so it is treated as a
               // click and focuses the content's ScrollViewer.
               if (TranslateTransform.Y == 0)
                  UIHelper.FindFocusableChild<ScrollViewer>(this)?.Focus();
               TranslateTransform.Y = 0;
               IsContentDragged = false;
            }
         }
      }
      /// <summary>
      /// Walks up from the element actually clicked. It refuses at the first focusable or tab-stop
      /// Control, at a ScrollBar, or at the content border itself. It accepts at an exact-type
      /// ContentControl that is neither focusable nor a tab stop. Reaching e.Source stops the walk
      /// and replaces sender with it.
      /// </summary>
      private bool CanDragDialog(object sender, MouseButtonEventArgs e)
      {
         // we're going to override the source with our content if the clicked element is something
         // that can't accept the goal and can't see it as the actual source. Geenrally, we do this 
         // when the element that gets the click events is not focusable.

         var fe = e.OriginalSource as FrameworkElement;
         // If OriginalSource is not a FrameworkElement, the loop is skipped and sender stays the
         // border, so the result is false.
         while (fe != null)
         {
            if (fe == e.Source)
            {
               sender = e.Source;        // we reached our control pane.
               break;
            }
            if (fe != m_CTRL_ContentBorder && fe is not System.Windows.Controls.Primitives.ScrollBar)
            {
               if (fe is Control ctlFE && (ctlFE.Focusable || ctlFE.IsTabStop))
                  return false;        // the element is focusable and a tab stop so the user expects typing to go in the control
            }
            else
               return false;
            // The exact type check excludes subclasses such as Button, which the focusable test
            // above usually catches first.
            if (fe is ContentControl ContentControlTest && ContentControlTest.GetType() == typeof(ContentControl))
            {
               // empty ContentControl are not focusable as-is so there's nothing she wants out of it and is OK being overriden.
               if (!ContentControlTest.Focusable && !ContentControlTest.IsTabStop)
                  return true;
            }
            // An ancestor that is not a FrameworkElement becomes null and ends the walk.
            fe = VisualTreeHelper.GetParent(fe) as FrameworkElement;
         }
         // sender starts as the content border, so this is true only when the walk reached
         // e.Source and that source is a ContentPresenter or a ScrollViewer.
         return sender is ContentPresenter || sender is ScrollViewer;
      }
      private void ContentBorder_MouseMove(object sender, MouseEventArgs e)
      {
         if (e.LeftButton == MouseButtonState.Pressed && m_dDragStartY != null && m_CTRL_ContentBorder != null)
         {
            TranslateTransform TranslateTransform = m_CTRL_ContentBorder.RenderTransform as TranslateTransform;
            if (TranslateTransform != null)
            {
               // Offset equals current Y minus start Y. For example, a press at 100 and a pointer
               // at 130 shift the content down 30 pixels.
               TranslateTransform.Y = e.GetPosition(this).Y - m_dDragStartY.Value;
               if (!IsContentDragged)
               {
                 // A movement of one pixel or less still counts as a click, so small jitter does
                 // not mark the content as dragged.
                 if (TranslateTransform.Y > 1 || TranslateTransform.Y < -1)
                    IsContentDragged = true;
               }
            }
         }
      }
      #region Support methods

      // our base control has a lot of generic use so the method doesn't require being used in dialogs.
      public void EnsureVisible(FrameworkElement ctrl)
      {
         // Uses the first ScrollViewer found in the pane's visual tree; without one, nothing
         // scrolls.
         ScrollViewer ScrollViewer = UIHelper.FindFirstVisualTreeChild<ScrollViewer>(this);
         if (ScrollViewer == null)
            return;

         // Forces layout first so the transformed position and ActualHeight reflect the current
         // arrangement.
         ScrollViewer.UpdateLayout();
         try
         {
            // TransformToVisual throws when ctrl and the ScrollViewer share no visual ancestor;
            // the empty catch turns that into no scrolling.
            Point ptControl = ctrl.TransformToVisual(ScrollViewer).Transform(new Point(0, 0));

            ScrollViewer.ScrollToHorizontalOffset(0);
            if (ptControl.Y < 0)
            {
               // Above the viewport: the top is aligned with the viewport top. For example, offset
               // 200 and Y = -40 scroll to 160.
               ptControl.Y = ScrollViewer.VerticalOffset + ptControl.Y;
               ScrollViewer.ScrollToVerticalOffset(ptControl.Y);
            }
            else
            {
               ptControl.Y += ctrl.ActualHeight;
               if (ptControl.Y > ScrollViewer.ViewportHeight)
               {
                  // Below the viewport: the bottom is aligned with the viewport bottom. For
                  // example, offset 200, viewport 300, Y 280 and height 50 give a bottom of 330,
                  // so the new offset is 200 + 330 - 300 = 230.
                  ptControl.Y = ScrollViewer.VerticalOffset + ptControl.Y - ScrollViewer.ViewportHeight;
                  ScrollViewer.ScrollToVerticalOffset(ptControl.Y);
               }
            }
         }
         catch
         {
         }
      }
		/// <summary>
		/// Preview keys tunnel from the outer pane to the inner ones, so each branch checks for a
		/// nested ChInlineDialogPane and leaves the key to the innermost pane.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Escape:
               // The first Escape in a TextBox re-reads the bound source with UpdateTarget, which
               // drops unsaved edits, and returns focus to the pane. A PasswordBox only loses
               // focus. The next Escape then cancels the dialog.
               if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is PasswordBox)
               {
                  (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                  Focus();       // restore the bound value and move focus back to the pane
                  e.Handled = true;
                  return;
               }
               // While a popup is open, Escape is left for the popup.
               if (!UIHelper.IsPopupOpened() && UIHelper.FindFirstVisualTreeChild<ChInlineDialogPane>(this) == null)
               {
                  // parent dialog doesn't let the escape keys to fall through, so we cancel and sent this back to the caller of the dialog who can try to do something.
                  ChCommitButtonsBar.CallParentCommitHandler(this, ChCommitButtonsBar.EnumCommit.Cancel);
                  e.Handled = true;
               }
					// Escape never reaches base.OnPreviewKeyDown.
					return;
				case Key.Enter:
				case Key.Space:
					// Enter and Space commit only for the Ok-only button set, and only while focus
					// is on the pane or a ScrollViewer, so these keys keep their normal meaning in
					// text fields and on buttons.
					if (CommitButtons == ChCommitButtonsBar.EnumCommitButtonSet.Ok)
					{
						if (Keyboard.FocusedElement == this || Keyboard.FocusedElement is ScrollViewer)     // user has focus on the content itself
						{
							if (!UIHelper.IsPopupOpened() && UIHelper.FindFirstVisualTreeChild<ChInlineDialogPane>(this) == null)
							{
								// commit the dialog through the caller's commit handler.
								ChCommitButtonsBar.CallParentCommitHandler(this, ChCommitButtonsBar.EnumCommit.Ok);
								e.Handled = true;
								return;
							}
						}
					}
					break;
				case Key.Tab:
               // Shift reverses the direction. The key is marked handled even when no next control
               // is found, so WPF's own tab navigation does not also run.
               if (!UIHelper.IsPopupOpened() && !(e.OriginalSource is TextBox))         // a TextBox handles tabbing itself
               {
                  UIHelper.FindNextControlToFocus(this, e.OriginalSource, e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift))?.Focus();
                  e.Handled = true;
                  return;
               }
               break;
			}
			base.OnPreviewKeyDown(e);
		}
      /// <summary>
      /// Before the template exists, the request waits for Loaded. Unsubscribing first keeps
      /// repeated calls from stacking, and a call with false cancels a pending show.
      /// RestoreFocusToCtrl is not passed along on the deferred path.
      /// </summary>
      public void ShowProgressRing(bool bShow, UIElement RestoreFocusToCtrl = null)
      {
			Grid ctlPane = LayoutRootGrid;
			if (ctlPane == null)
			{
				Loaded -= ChInlineDialogPane_ShowProgressRingOnLoaded;
				if (bShow)
					Loaded += ChInlineDialogPane_ShowProgressRingOnLoaded;
				return;
			}

			UIHelper.ShowProgressRing(ctlPane, bShow, RestoreFocusToCtrl);
      }
      public bool IsProgressRingVisible()
      {
			Grid ctlPane = LayoutRootGrid;
			// Reports false while the template part is missing.
			return ctlPane != null && UIHelper.IsProgressRingVisible(ctlPane);
      }
		private void ChInlineDialogPane_ShowProgressRingOnLoaded(object sender, RoutedEventArgs e)
		{
			// Removes itself so the deferred show runs once per request.
			Loaded -= ChInlineDialogPane_ShowProgressRingOnLoaded;
			ShowProgressRing(true);
		}
		#endregion

		//---------------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// IChPaneMoveCheckArgs is the argument of a CanMove check event.
		/// </summary>
		//---------------------------------------------------------------------------------------------------------------------------
		class IChPaneMoveCheckArgs
		{
			/// <summary>
			/// Set only through the constructor.
			/// </summary>
			public Point MouseScreenPosition { get; private set; }
			public bool CanMove { get; set; }
			public IChPaneMoveCheckArgs(Point poMouseScreenPosition)
			{
				MouseScreenPosition = poMouseScreenPosition;
				// Moving is allowed by default; a receiver must set CanMove to false to refuse it.
				CanMove = true;
			}
      }
	}
}
