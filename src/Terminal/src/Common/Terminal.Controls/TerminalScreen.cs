/*
 * Hosts a terminal emulator inside a WPF control by pairing an IChTerminal, which drives the
 * screen through the many forwarding methods here, with a TerminalView that draws the text grid
 * and reports keys, text and mouse events. Keyboard input from the view is turned into byte
 * sequences by OnKeyInput, KeyMap_GET and GetVirtualKeyAsChar, optionally echoed locally, and
 * passed to whatever SendDataCallback was installed, which otherwise discards it. Incoming output
 * is batched between BeginUpdate and EndUpdate, which can hold the document in update mode across
 * bursts by using a timer. Scrolling away from the end pauses screen updates, and resizing with
 * the left mouse held shows a size bubble. ApplyConfigurationProfile must run before key mapping
 * works, because it supplies the key map.
 */
namespace ValvoVia.Terminal {
	using ValvoVia.Controls;
	using ValvoVia.Sockets;
	using ValvoVia.Terminal.Controls;
	using ValvoVia.Terminal.Session.ConfigurationProfile;
	using ValvoVia.Text;
	using ICSharpCode.AvalonEdit;
	using System;
	using System.Diagnostics;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Data;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Threading;
	using static ValvoVia.Text.CharacterEncoding;

	public partial class TerminalScreen : Control, IIChTerminalScreen {
		/// <summary>
		/// Inner editor-based view that does all drawing; it is created in the constructor and
		/// placed into the template grid by OnApplyTemplate.
		/// </summary>
		private TerminalView m_CTRL_TerminalView;

		private Grid m_CTRL_LayoutRootGrid;

		private StackPanel m_CTRL_StatusBubbleStackPanel;

		/// <summary>
		/// Throws until OnApplyTemplate has found a grid part with this name, so timed text bars
		/// can only be shown after the template is applied.
		/// </summary>
		private Grid LayoutRootGrid => this.m_CTRL_LayoutRootGrid ?? throw new ArgumentNullException(nameof(this.m_CTRL_LayoutRootGrid));

		/// <summary>
		/// Throws if the template has no part named after this property, so bubbles need an applied
		/// template.
		/// </summary>
		private StackPanel StatusBubbleStackPanel => this.m_CTRL_StatusBubbleStackPanel ?? throw new ArgumentNullException(nameof(this.m_CTRL_StatusBubbleStackPanel));

		/// <summary>
		/// Starts as the discard callback, so bytes produced before SetSendDataCallback installs a
		/// real sink are dropped.
		/// </summary>
		private SendDataCallback m_CALLBACK_SendData = SendData_IGNORE;

		private Action m_CALLBACK_SendBreak = SendBreak_IGNORE;

		/// <summary>
		/// Supplies the per-key byte sequences; it is assigned only in
		/// ApplyConfigurationProfile_TERMINAL and read by KeyMap_GET.
		/// </summary>
		private IChKeyMap m_KeyMap;

		private Brush m_BRUSH_AccentForeground = SystemColors.ActiveCaptionTextBrush;

		private Brush m_BRUSH_AccentBackground = SystemColors.ActiveCaptionBrush;

		private Color m_clCaretBox = Colors.OrangeRed;

		private CodePage m_enCodePage = CodePage.utf8;

		/// <summary>
		/// Reused encode buffer for SendData_TEXT, passed by ref so the encoder can swap in a
		/// larger array.
		/// </summary>
		private byte[] m_ARR_btText = Array.Empty<byte>();

		private int m_iScrollbackBufferSize = TerminalConst.DefaultScrollbackBufferSize;

		/// <summary>
		/// Set while the view is scrolled away from the end; mouse reporting is suppressed during
		/// that time.
		/// </summary>
		private bool m_bIsScrolled;

		private bool m_bIsXTermMouseTrackingEnabled;

		/// <summary>
		/// Starts true, so key input is ignored until a caller marks the session open through
		/// IsSessionClosed.
		/// </summary>
		private bool m_bIsSessionClosed = true;

		/// <summary>
		/// Pixel position of a left press in fixed-height mode, kept only while no selection
		/// existed at press time, so that a release at the same spot moves the caret.
		/// </summary>
		private Point? m_poLastMouseDown;

		/// <summary>
		/// Multiplier on m_dDefaultFontSize, kept rounded to two decimals by UpdateFontSize.
		/// </summary>
		private double m_dFontSizeScale = 1d;

		public Brush AccentForeground {
			get {
				return this.m_BRUSH_AccentForeground;
			}
			set {
				this.m_BRUSH_AccentForeground = value;
			}
		}

		public Brush AccentBackground {
			get {
				return this.m_BRUSH_AccentBackground;
			}
			set {
				this.m_BRUSH_AccentBackground = value;
			}
		}

		/// <summary>
		/// The getter returns the system highlight colour whenever the view's selection brush is
		/// not a SolidColorBrush. The setter replaces the brush and gives it 0.7 opacity, so the
		/// text stays visible under the selection.
		/// </summary>
		public Color SelectionColor {
			get {
				SolidColorBrush SelBrush = this.m_CTRL_TerminalView.TextArea.SelectionBrush as SolidColorBrush;
				return SelBrush?.Color ?? SystemColors.HighlightColor;
			}
			set {
				this.m_CTRL_TerminalView.TextArea.SelectionBrush = new SolidColorBrush(value);
				this.m_CTRL_TerminalView.TextArea.SelectionBrush.Opacity = 0.7d;
			}
		}

		/// <summary>
		/// Goes straight to the view's caret colour without updating m_clCaretBox, unlike
		/// CaretBoxColor.
		/// </summary>
		public Color CursorColor {
			get {
				return this.m_CTRL_TerminalView.CaretBoxColor;
			}
			set {
				this.m_CTRL_TerminalView.CaretBoxColor = value;
			}
		}

		public IChColorMap ColorMap {
			get {
				return this.m_CTRL_TerminalView.ColorMap;
			}
		}

		public bool UseBoldFontStyleForTextAttribute {
			get {
				return this.m_CTRL_TerminalView.UseBoldFontStyleForTextAttribute;
			}
			set {
				this.m_CTRL_TerminalView.UseBoldFontStyleForTextAttribute = value;
			}
		}

		/// <summary>
		/// Subscriptions are attached directly to the view's grid-size event, so handlers receive
		/// the view as sender.
		/// </summary>
		public event EventHandler TerminalSizeChanged {
			add {
				this.m_CTRL_TerminalView.GridSizeChanged += value;
			}
			remove {
				this.m_CTRL_TerminalView.GridSizeChanged -= value;
			}
		}

		public event EventHandler SelectionChanged {
			add {
				this.m_CTRL_TerminalView.TextArea.SelectionChanged += value;
			}
			remove {
				this.m_CTRL_TerminalView.TextArea.SelectionChanged -= value;
			}
		}

		public ScrollBarVisibility VerticalScrollBarVisibility {
			get {
				return this.m_CTRL_TerminalView.VerticalScrollBarVisibility;
			}
			set {
				this.m_CTRL_TerminalView.VerticalScrollBarVisibility = value;
			}
		}

		public ScrollBarVisibility HorizontalScrollBarVisibility {
			get {
				return this.m_CTRL_TerminalView.HorizontalScrollBarVisibility;
			}
			set {
				this.m_CTRL_TerminalView.HorizontalScrollBarVisibility = value;
			}
		}

		/// <summary>
		/// Forces a layout pass first, so the document height reflects the latest content. It then
		/// adds the top and bottom padding and rounds up to whole units.
		/// </summary>
		public double FullHeight {
			get {
				this.UpdateLayout();
				return Math.Ceiling(this.m_CTRL_TerminalView.Padding.Top + this.m_CTRL_TerminalView.Padding.Bottom
						+ this.m_CTRL_TerminalView.TextArea.TextView.DocumentHeight);
			}
		}

		public bool IsSelectionEmpty {
			get {
				return this.m_CTRL_TerminalView.TextArea.Selection.IsEmpty;
			}
		}

		/// <summary>
		/// The terminal is built first and given SendData_RAW, so any replies it generates travel
		/// through the current send callback. Feature-dependent view modes are then copied from the
		/// terminal's initial state, and later changes arrive through TERM_TerminalFeatureChanged.
		/// White on black is recorded as the default colour pair, which Reset*Color later restores.
		/// </summary>
		public TerminalScreen()
				: base() {
			this.m_TERM = new IChTerminal(this, this.SendData_RAW);
			this.m_CTRL_TerminalView = new TerminalView();

			RenderOptions.SetEdgeMode(this.m_CTRL_TerminalView, EdgeMode.Aliased);

			this.m_CTRL_TerminalView.SetUserInputCallback(this.OnTextInput, this.OnKeyInput);
			this.m_CTRL_TerminalView.SetMouseButtonEventCallback(this.OnMouseEvent);

			this.m_CTRL_TerminalView.InsertCharMode = this.m_TERM.TerminalFeatures_ISSET(EnumTerminalFeature.InsertCharMode);
			this.m_CTRL_TerminalView.LineTrimMode = this.m_TERM.TerminalFeatures_ISSET(EnumTerminalFeature.LineWrap)
					? TerminalView.EnumLineTrimMode.AutoWrap : TerminalView.EnumLineTrimMode.ScreenWidth;

			// A one-way binding keeps the inner view's padding equal to this control's padding.
			BindingOperations.SetBinding(this.m_CTRL_TerminalView, PaddingProperty,
					new Binding("Padding") { Source = this, Mode = BindingMode.OneWay });

			this.m_CTRL_TerminalView.ScrollChanged += this.TerminalView_ScrollChanged;

			this.m_TERM.TerminalFeatureChanged += this.TERM_TerminalFeatureChanged;

			this.Focusable = true;

			this.SetForegroundColor(Colors.White, true);
			this.SetBackgroundColor(Colors.Black, true);

			this.SizeChanged += this.TerminalScreen_SizeChanged;
		}

		/// <summary>
		/// The template parts are looked up by the names of the accessor properties. The bubble
		/// panel is reassigned on every call, and the grid is swapped only when it is a different
		/// instance. The view is inserted at index 0 so that grid children added later at equal
		/// ZIndex, such as timed text bars, draw above it.
		/// </summary>
		public override void OnApplyTemplate() {
			base.OnApplyTemplate();

			this.m_CTRL_StatusBubbleStackPanel = (StackPanel) this.GetTemplateChild(nameof(this.StatusBubbleStackPanel));

			if (this.GetTemplateChild(nameof(this.LayoutRootGrid)) is Grid GridCtrl) {
				if (this.m_CTRL_LayoutRootGrid != null) {
					// The same grid already holds the view; inserting again would add the view
					// twice.
					if (object.ReferenceEquals(this.m_CTRL_LayoutRootGrid, GridCtrl)) {
						return;
					}

					this.m_CTRL_LayoutRootGrid.Children.Remove(this.m_CTRL_TerminalView);
				}

				this.m_CTRL_LayoutRootGrid = GridCtrl;
				this.m_CTRL_LayoutRootGrid.Children.Insert(0, this.m_CTRL_TerminalView);
			}
		}

		public void Redraw() {
			this.m_CTRL_TerminalView.TextArea.TextView.Redraw();
		}

		/// <summary>
		/// Each forwarded property is copied to the inner view on change, so setting Foreground or
		/// FontSize on this control restyles the terminal text.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
			base.OnPropertyChanged(e);

			if (e.Property == AllowDropProperty) {
				this.m_CTRL_TerminalView.TextArea.AllowDrop = (Boolean) e.NewValue;
				return;
			}

			if (e.Property == ForegroundProperty) {
				this.m_CTRL_TerminalView.Foreground = (Brush) e.NewValue;
				return;
			}

			if (e.Property == BackgroundProperty) {
				this.m_CTRL_TerminalView.Background = (Brush) e.NewValue;
				return;
			}

			if (e.Property == FontFamilyProperty) {
				this.m_CTRL_TerminalView.FontFamily = (FontFamily) e.NewValue;
				return;
			}

			if (e.Property == FontSizeProperty) {
				this.m_CTRL_TerminalView.FontSize = (Double) e.NewValue;
				return;
			}
		}

		/// <summary>
		/// Fixed-height mode has no terminal mouse reporting, so a left click acts as
		/// click-to-move-caret. A press records the point only when nothing is selected. A release
		/// moves the caret only when the selection is still empty and the integer pixel coordinates
		/// match the press, so a drag that made a selection does nothing. Any other button event
		/// clears the stored point.
		/// </summary>
		private void OnMouseEvent_FixedHeight(object sender, MouseEventArgs e) {
			if (e is MouseButtonEventArgs MButtonE) {
				if (MButtonE.ChangedButton == MouseButton.Left) {
					if (MButtonE.ButtonState == MouseButtonState.Pressed) {
						this.m_poLastMouseDown = !this.m_CTRL_TerminalView.TextArea.Selection.IsEmpty ? null
								: e.GetPosition(this.m_CTRL_TerminalView.TextArea);
						return;
					} else {
						if (this.m_poLastMouseDown.HasValue && this.m_CTRL_TerminalView.TextArea.Selection.IsEmpty) {
							Point poCurMousePos = e.GetPosition(this.m_CTRL_TerminalView.TextArea);

							if ((int) poCurMousePos.X == (int) this.m_poLastMouseDown.Value.X
									&& (int) poCurMousePos.Y == (int) this.m_poLastMouseDown.Value.Y) {
								if (this.m_CTRL_TerminalView.GetGridPosition(this.m_poLastMouseDown.Value, out IntegerPoint poCaret)) {
									this.MoveCaret(poCaret.X, poCaret.Y);
								}
							}
						}
					}
				}

				this.m_poLastMouseDown = null;
				return;
			}

			// With no vertical room, or with Shift held, the wheel scrolls horizontally instead.
			// For example, a Delta of 120 shifts the horizontal offset 120 units left.
			if (e is MouseWheelEventArgs MWheelE) {
				ScrollViewer Scroller = ((IScrollInfo) this.m_CTRL_TerminalView.TextArea.TextView).ScrollOwner;

				if (Scroller != null) {
					if (Scroller.ScrollableHeight <= 0d
							|| (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) {
						e.Handled = true;
						Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset - MWheelE.Delta);
					}
				}
			}
		}

		/// <summary>
		/// Fixed-height screens take their own path. While the view is scrolled back, nothing is
		/// reported. When xterm tracking is on, the view gets focus and the event is marked
		/// handled.
		/// </summary>
		private void OnMouseEvent(object sender, MouseEventArgs e) {
			if (this.m_CTRL_TerminalView.FixedScreenMode == EnumFixedScreenMode.FixedHeight) {
				this.OnMouseEvent_FixedHeight(sender, e);
				return;
			}

			if (this.m_bIsScrolled) {
				return;
			}

			if (this.m_bIsXTermMouseTrackingEnabled) {
				this.m_CTRL_TerminalView.Focus();
				e.Handled = true;
			}

			// Left is the fallback, so a wheel event with Delta 0 is reported as a left-button
			// event.
			IChTerminal.EnumXTermMouseButton enBtn = IChTerminal.EnumXTermMouseButton.Left;

			if (e is MouseButtonEventArgs MButtonE) {
				switch (MButtonE.ChangedButton) {
					case MouseButton.Middle:
						enBtn = IChTerminal.EnumXTermMouseButton.Middle;
						// Middle and Right jump into the Left case so they share the released-flag
						// check; a released right button becomes Right | Released.
						goto case MouseButton.Left;

					case MouseButton.Right:
						enBtn = IChTerminal.EnumXTermMouseButton.Right;
						goto case MouseButton.Left;

					// Extra mouse buttons are never reported.
					case MouseButton.XButton1:
					case MouseButton.XButton2:
						return;

					case MouseButton.Left:
						if (MButtonE.ButtonState == MouseButtonState.Released) {
							enBtn |= IChTerminal.EnumXTermMouseButton.Released;
						}

						break;
				}
			} else if (e is MouseWheelEventArgs MWheelE) {
				if (MWheelE.Delta > 0) {
					enBtn = IChTerminal.EnumXTermMouseButton.WheelUp;
				} else if (MWheelE.Delta < 0) {
					enBtn = IChTerminal.EnumXTermMouseButton.WheelDown;
				}
			}

			// The pointer is converted to a grid cell, and GetXTermMouseTrackingBlob decides
			// whether a sequence is produced. A null result sends nothing, and a point outside the
			// grid produces no call at all.
			if (this.m_CTRL_TerminalView.GetGridPosition(e.GetPosition(this.m_CTRL_TerminalView.TextArea), out IntegerPoint poCaret)) {
				Byte[] ARR_btValue = this.m_TERM.GetXTermMouseTrackingBlob(enBtn, Keyboard.Modifiers, poCaret.X, poCaret.Y);

				if (ARR_btValue != null) {
					this.SendData_RAW(ARR_btValue, 0, ARR_btValue.Length);
				}
			}
		}

		/// <summary>
		/// Focus is handed to the inner view, which is where keyboard input is actually received.
		/// </summary>
		protected override void OnGotFocus(RoutedEventArgs e) {
			e.Handled = true;
			this.m_CTRL_TerminalView.Focus();
		}

		/// <summary>
		/// Returns true when a visible sibling in the same parent Grid, with a ZIndex at least as
		/// high, spans this control's whole bounds. The bounds are shrunk by half a unit on each
		/// side so that rounding differences still count as covering. A parent that is not a Grid
		/// always gives false.
		/// </summary>
		private Boolean IsFullyCovered() {
			if (!(this.Parent is Grid Container)) {
				return false;
			}

			Rect ScreenRect = UIHelper.GetBoundRect(this, Container);
			Int32 iZIndex = Panel.GetZIndex(this);

			ScreenRect.Inflate(-0.5d, -0.5d);

			for (Int32 i = Container.Children.Count - 1; i >= 0; i--) {
				FrameworkElement CtrlChild = (FrameworkElement) Container.Children[i];

				if (!object.ReferenceEquals(CtrlChild, this) && CtrlChild.Visibility == Visibility.Visible
						&& Panel.GetZIndex(CtrlChild) >= iZIndex) {
					Rect ChildRect = UIHelper.GetBoundRect(CtrlChild, Container);

					if (ChildRect.Left <= ScreenRect.Left && ChildRect.Top <= ScreenRect.Top
							&& ChildRect.Right >= ScreenRect.Right && ChildRect.Bottom >= ScreenRect.Bottom) {
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// The size bubble appears only for a real resize (the previous size was non-zero), outside
		/// fixed-height mode, while the left mouse button is held, and when the screen is visible.
		/// GetKeyState returns a negative value while the key is down.
		/// </summary>
		private void TerminalScreen_SizeChanged(object sender, SizeChangedEventArgs e) {
			if (e.PreviousSize.Width > 0d && e.PreviousSize.Height > 0d
					&& this.m_CTRL_TerminalView.FixedScreenMode != EnumFixedScreenMode.FixedHeight
					&& Win32Helper.GetKeyState(Win32Helper.VirtualKey.VK_LBUTTON) < 0) {
				if (this.IsFullyCovered()) {
					return;
				}

				this.TerminalSizeBox_SHOW();
			}
		}

		/// <summary>
		/// Shows a bar along the bottom, or the top when bShowOnTop is set, in the accent colours.
		/// It returns the bar so callers can remove it early.
		/// </summary>
		public ChTimedTextBar ShowTimedText(String strText, Boolean bShowOnTop = false, Double dWaitTimeInMSec = 3000d) {
			ChTimedTextBar TextBarCtrl = new ChTimedTextBar {
				VerticalAlignment = bShowOnTop ? VerticalAlignment.Top : VerticalAlignment.Bottom
			};

			TextBarCtrl.Show(this.LayoutRootGrid, strText, this.m_BRUSH_AccentForeground, this.m_BRUSH_AccentBackground, dWaitTimeInMSec);
			return TextBarCtrl;
		}

		public void RemoveTimedText(ChTimedTextBlock TimedTextBlockCtrl) {
			if (TimedTextBlockCtrl != null) {
				this.LayoutRootGrid.Children.Remove(TimedTextBlockCtrl);
			}
		}

		private DispatcherTimer m_TIMER_RemoveSizeText;

		private ChTimedTextBubble m_TextBubble_SizeText;

		/// <summary>
		/// The first call only starts a 500 ms polling timer, and later calls during the same drag
		/// refresh the text. As a result, the bubble appears only if the button is still held at
		/// the first tick.
		/// </summary>
		private void TerminalSizeBox_SHOW() {
			if (this.m_TIMER_RemoveSizeText == null) {
				this.m_TIMER_RemoveSizeText = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500d) };
				this.m_TIMER_RemoveSizeText.Tick += this.TIMER_OnRemoveSizeTextTick;
				this.m_TIMER_RemoveSizeText.Start();
				return;
			}

			this.TerminalSizeBox_UPDATE();
		}

		private void TerminalSizeBox_UPDATE() {
			// Nothing changes until the bubble exists and the view can report its grid size. The
			// text takes the form "80 × 24".
			if (this.m_TextBubble_SizeText != null && this.m_CTRL_TerminalView.GetTerminalGridMaxSize(out Int32 iGridWidth, out Int32 iGridHeight)) {
				this.m_TextBubble_SizeText.Text = string.Format("{0} × {1}", iGridWidth, iGridHeight);
			}
		}

		/// <summary>
		/// While the left button stays down, the bubble is created once and refreshed. After
		/// release, the timer is discarded and the bubble removed, so the next drag starts over.
		/// </summary>
		private void TIMER_OnRemoveSizeTextTick(Object sender, EventArgs e) {
			if (Win32Helper.GetKeyState(Win32Helper.VirtualKey.VK_LBUTTON) < 0) {
				if (this.m_TextBubble_SizeText == null) {
					this.m_TextBubble_SizeText = this.AddIconBubble("\uE8CB", false, false);
					this.m_TextBubble_SizeText.FontFamily = new FontFamily("Georgia");
					this.m_TextBubble_SizeText.FontWeight = FontWeights.Light;
					this.m_TextBubble_SizeText.FontSize = 20d;
					this.m_TextBubble_SizeText.MinWidth = 110d;
					this.m_TextBubble_SizeText.Padding = new Thickness(12d, 4d, 12d, 4d);
					this.TerminalSizeBox_UPDATE();
				}

				return;
			}

			this.m_TIMER_RemoveSizeText.Stop();
			this.m_TIMER_RemoveSizeText = null;

			if (this.m_TextBubble_SizeText != null) {
				this.StatusBubbleStackPanel.Children.Remove(this.m_TextBubble_SizeText);
				this.m_TextBubble_SizeText = null;
			}
		}

		private ChTimedTextBar m_TextBar_ScrollChanged;

		/// <summary>
		/// At most one scroll notice exists at a time. Its wording depends on whether the session
		/// is closed, and it is shown with a wait time of 0 and removed explicitly by
		/// ScrollChangedMsgLine_REMOVE.
		/// </summary>
		private void ScrollChangedMsgLine_SHOW() {
			if (this.m_TextBar_ScrollChanged != null) {
				return;
			}

			this.m_TextBar_ScrollChanged = this.ShowTimedText(this.m_bIsSessionClosed
					? "Press ESC or SPACE key for returning to the last page." : "Press ESC or SPACE key to resume processing incoming data.", false, 0d);
		}

		private void ScrollChangedMsgLine_REMOVE() {
			if (this.m_TextBar_ScrollChanged != null) {
				this.LayoutRootGrid.Children.Remove(this.m_TextBar_ScrollChanged);
				this.m_TextBar_ScrollChanged = null;
			}
		}

		/// <summary>
		/// Scrolling away from the end pauses the terminal's screen updates and marks the screen as
		/// scrolled. Returning to the end, or switching to fixed-height mode, resumes updates. The
		/// notice is shown only for vertical movement that is not caused by a grid resize.
		/// </summary>
		private void TerminalView_ScrollChanged(object sender, ScrollChangedEventArgs e) {
			if (this.m_CTRL_TerminalView.FixedScreenMode != EnumFixedScreenMode.FixedHeight && UIHelper.CanScrollDownOrLeft(sender)) {
				this.m_TERM.PauseScreenUpdate(true);
				this.m_bIsScrolled = true;

				if (e.VerticalChange != 0d && !this.m_CTRL_TerminalView.IsGridResizing) {
					this.ScrollChangedMsgLine_SHOW();
				}
			} else {
				this.ScrollChangedMsgLine_REMOVE();

				this.m_TERM.PauseScreenUpdate(false);
				this.m_bIsScrolled = false;
			}
		}

		/// <summary>
		/// When bIsFirst is set, the bubble goes in front of existing bubbles; otherwise it is
		/// appended. The duration is handed to the bubble's auto-remove timer unchanged.
		/// </summary>
		public ChTimedTextBubble AddIconBubble(String strIcon, Boolean bIsFirst, Boolean bRemoveOnClick = true, Int32 iDurationInMSec = 0) {
			ChTimedTextBubble TextBubbleCtrl = new ChTimedTextBubble {
				Text = strIcon,
				Background = this.m_BRUSH_AccentBackground,
				Foreground = this.m_BRUSH_AccentForeground,
				RemoveOnClick = bRemoveOnClick
			};

			TextBubbleCtrl.SetAutoRemoveTimer(iDurationInMSec);

			if (bIsFirst) {
				this.StatusBubbleStackPanel.Children.Insert(0, TextBubbleCtrl);
			} else {
				this.StatusBubbleStackPanel.Children.Add(TextBubbleCtrl);
			}

			return TextBubbleCtrl;
		}

		/// <summary>
		/// Only features flagged as changed are mirrored to the view, each read back from the
		/// terminal's current state. Turning on xterm mouse tracking also forces an arrow pointer,
		/// and turning it off restores the view's default pointer.
		/// </summary>
		private void TERM_TerminalFeatureChanged(object sender, TerminalFeatureEventArgs e) {
			if (e.ChangedFeatures.HasFlag(EnumTerminalFeature.LineWrap)) {
				this.m_CTRL_TerminalView.LineTrimMode = this.m_TERM.TerminalFeatures_ISSET(EnumTerminalFeature.LineWrap)
						? TerminalView.EnumLineTrimMode.AutoWrap : TerminalView.EnumLineTrimMode.ScreenWidth;
			}

			if (e.ChangedFeatures.HasFlag(EnumTerminalFeature.InsertCharMode)) {
				this.m_CTRL_TerminalView.InsertCharMode = this.m_TERM.TerminalFeatures_ISSET(EnumTerminalFeature.InsertCharMode);
			}

			if (e.ChangedFeatures.HasFlag(EnumTerminalFeature.HideCursor)) {
				this.m_CTRL_TerminalView.AlwaysHideCaret = this.m_TERM.TerminalFeatures_ISSET(EnumTerminalFeature.HideCursor);
			}

			if (e.ChangedFeatures.HasFlag(EnumTerminalFeature.XTermMouse)) {
				this.m_bIsXTermMouseTrackingEnabled = this.m_TERM.IsXTermMouseTrackingEnabled;
				this.m_CTRL_TerminalView.MouseCursor = this.m_bIsXTermMouseTrackingEnabled ? Cursors.Arrow : null;
			}
		}

		/// <summary>
		/// Screen settings are applied before terminal settings. The screen step sets the character
		/// encoding, and the terminal step then resets the terminal.
		/// </summary>
		public void ApplyConfigurationProfile(IChConfigurationProfile ConfigurationProfile) {
			this.ApplyConfigurationProfile_SCREEN(ConfigurationProfile.SCREEN);
			this.ApplyConfigurationProfile_TERMINAL(ConfigurationProfile.TERMINAL);
		}

		private void ApplyConfigurationProfile_SCREEN(IChConfigurationProfile_SCREEN confScreen) {
			Color clBg = confScreen.BackgroundColor;

			// Opacity is a percentage that scales the colour's alpha. For example, alpha 255 at
			// opacity 50 gives 127.5, truncated to 127. Values of 100 or more leave alpha
			// unchanged.
			if (confScreen.BackgroundOpacity < 100d) {
				clBg.A = (Byte) (clBg.A * confScreen.BackgroundOpacity / 100d);
			}

			this.SetBackgroundColor(clBg, true);
			this.SetForegroundColor(confScreen.TextColor, true);

			this.ColorMap.SetColors(confScreen.ColorMap);

			// Clears the current text attribute, so that text written next uses the newly set
			// colours.
			this.m_CTRL_TerminalView.CurrentTextAttribute_REMOVE();

			this.CursorColor = confScreen.CursorColor;
			this.SelectionColor = confScreen.SelectionColor;

			this.FontFamily = new FontFamily(confScreen.FONT.FontName);
			this.m_CTRL_TerminalView.UseBoldFontStyleForTextAttribute = confScreen.FONT.UseBoldFontStyle;

			// The configured point size becomes the pixel base, and the current zoom scale is
			// reapplied to it.
			this.InitFontSize(UIHelper.GetFontPointSizeInPixels(confScreen.FONT.FontSize));
			this.SetCharacterEncoding(confScreen.FONT.CharCodePage);
		}

		/// <summary>
		/// The terminal is reset before the new options are applied. Local and remote newline modes
		/// are set separately, and the initial feature set contains only local echo and auto-wrap
		/// as configured.
		/// </summary>
		private void ApplyConfigurationProfile_TERMINAL(IChConfigurationProfile_TERMINAL confTerminal) {
			this.m_KeyMap = confTerminal.KeyMap;
			this.m_TERM.Reset(false, false);

			this.m_TERM.TerminalAnswerback = confTerminal.TerminalAnswerback;
			this.m_TERM.SetNewLineMode(confTerminal.LocalNewLineMode, true);
			this.m_TERM.SetNewLineMode(confTerminal.RemoteNewLineMode, false);
			this.m_TERM.SetBeepSound(confTerminal.BeepSoundFileName, confTerminal.BeepSoundVolume);

			EnumTerminalFeature enTermFeatures = EnumTerminalFeature.None;

			if (confTerminal.LocalEcho) {
				enTermFeatures |= EnumTerminalFeature.LocalEcho;
			}

			if (confTerminal.LineAutowrap) {
				enTermFeatures |= EnumTerminalFeature.LineWrap;
			}

			this.m_TERM.SetInitialTerminalFeatures(enTermFeatures);
		}

		/// <summary>
		/// Returns a new array of 21 opaque colours on each call, so callers may modify it.
		/// </summary>
		public static Color[] GetDefaultAccentColors() {
			return new Color[] {
				Color.FromArgb(0xFF, 0xF0, 0xA3, 0x0A), // Amber
				Color.FromArgb(0xFF, 0x82, 0x5A, 0x2C), // Brown
				Color.FromArgb(0xFF, 0x00, 0x50, 0xEF), // Cobalt
				Color.FromArgb(0xFF, 0xA2, 0x00, 0x25), // Crimson
				Color.FromArgb(0xFF, 0x1B, 0xA1, 0xE2), // Cyan
				Color.FromArgb(0xFF, 0x00, 0x8A, 0x00), // Emerald
				Color.FromArgb(0xFF, 0x60, 0xA9, 0x17), // Green
				Color.FromArgb(0xFF, 0x6A, 0x00, 0xFF), // Indigo
				Color.FromArgb(0xFF, 0xA4, 0xC4, 0x00), // Lime
				Color.FromArgb(0xFF, 0xD8, 0x00, 0x73), // Magenta
				Color.FromArgb(0xFF, 0x76, 0x60, 0x8A), // Mauve
				Color.FromArgb(0xFF, 0x6D, 0x87, 0x64), // Olive
				Color.FromArgb(0xFF, 0xFA, 0x68, 0x00), // Orange
				Color.FromArgb(0xFF, 0xF4, 0x72, 0xD0), // Pink
				Color.FromArgb(0xFF, 0xE5, 0x14, 0x00), // Red
				Color.FromArgb(0xFF, 0x64, 0x76, 0x87), // Steel
				Color.FromArgb(0xFF, 0x7A, 0x3B, 0x3F), // Tawny
				Color.FromArgb(0xFF, 0x87, 0x79, 0x4E), // Taupe
				Color.FromArgb(0xFF, 0x00, 0xAB, 0xA9), // Teal
				Color.FromArgb(0xFF, 0xAA, 0x00, 0xFF), // Violet
				Color.FromArgb(0xFF, 0xE3, 0xC8, 0x00)  // Yellow
			};
		}

		/// <summary>
		/// Picks one of the default accent colours at random and returns it as a frozen brush,
		/// which can be shared across threads.
		/// </summary>
		public static Brush GetRandomAccentBrush() {
			Color[] ARR_ACCENT_COLORS = TerminalScreen.GetDefaultAccentColors();

			Random rngGen = new Random();
			SolidColorBrush BrushBg = new SolidColorBrush(ARR_ACCENT_COLORS[rngGen.Next(0, ARR_ACCENT_COLORS.Length)]);
			BrushBg.Freeze();

			return BrushBg;
		}

		/// <summary>
		/// Scrollback is turned off first. A positive height fixes the screen at that many lines,
		/// hides the input focus visual and allows a partially scrolled top line; zero or less
		/// restores normal mode. Scrollback is then cleared, keeping no lines.
		/// </summary>
		public void EnableViewOnlyMode(Int32 iOutputHeight) {
			this.ScrollbackBufferSize = 0;

			if (iOutputHeight > 0) {
				this.m_CTRL_TerminalView.SetFixedScreenMode(EnumFixedScreenMode.FixedHeight, iOutputHeight);
				this.m_CTRL_TerminalView.EnableInputFocusVisual(false);
				this.m_CTRL_TerminalView.Options.NoPartialScrollViewportTopLine = false;
			} else {
				this.m_CTRL_TerminalView.SetFixedScreenMode(EnumFixedScreenMode.Off, -1);
				this.m_CTRL_TerminalView.EnableInputFocusVisual(true);
				this.m_CTRL_TerminalView.Options.NoPartialScrollViewportTopLine = true;
			}

			this.m_CTRL_TerminalView.ClearScrollback(0);
		}

		[Conditional("DEBUG")]
		public void TestTextMarker() {
			this.m_CTRL_TerminalView.TestTextMarker();
		}
	}

	public partial class TerminalScreen {
		/// <summary>
		/// Unlike CursorColor, this also stores the colour in m_clCaretBox as well as applying it
		/// to the view.
		/// </summary>
		public Color CaretBoxColor {
			get {
				return this.m_clCaretBox;
			}
			set {
				this.m_clCaretBox = value;
				this.m_CTRL_TerminalView.CaretBoxColor = value;
			}
		}

		public IntegerPoint GridCursor
		=> this.m_CTRL_TerminalView.GridCursor;

		public IntegerPoint ScrollRange
		=> this.m_CTRL_TerminalView.ScrollRange;

		public void MoveCaret(Int32 iGridX, Int32 iGridY) {
			this.m_CTRL_TerminalView.MoveCaret(iGridX, iGridY);
		}

		public void MoveCaretLeft(Int32 iCount) {
			this.m_CTRL_TerminalView.MoveCaretLeft(iCount);
		}

		public void MoveCaretToLineStart() {
			this.m_CTRL_TerminalView.MoveCaretToLineStart();
		}

		public void MoveCaretRight(Int32 iCount) {
			this.m_CTRL_TerminalView.MoveCaretRight(iCount);
		}

		public void MoveCaretLineUp(Int32 iCount, Boolean bScroll) {
			this.m_CTRL_TerminalView.MoveCaretLineUp(iCount, bScroll);
		}

		public void MoveCaretLineDown(Int32 iCount, Boolean bScroll) {
			this.m_CTRL_TerminalView.MoveCaretLineDown(iCount, bScroll);
		}

		public void MoveCaretToNextLineStart() {
			this.m_CTRL_TerminalView.MoveCaretToNextLineStart();
		}

		public void MoveCaretHome() {
			this.m_CTRL_TerminalView.MoveCaretHome();
		}

		public void MoveToCurrentScreen() {
			this.m_CTRL_TerminalView.MoveToCurrentScreen();
		}

		public void Backspace() {
			this.m_CTRL_TerminalView.Backspace();
		}

		public void SetTab() {
			this.m_CTRL_TerminalView.SetTab();
		}

		public void ClearTab(Boolean bAll = false) {
			this.m_CTRL_TerminalView.ClearTab(bAll);
		}

		public Boolean JumpToPrevTab() {
			return this.m_CTRL_TerminalView.JumpToPrevTab();
		}

		public Boolean JumpToNextTab() {
			return this.m_CTRL_TerminalView.JumpToNextTab();
		}

		public void CreateCaret() {
			this.m_CTRL_TerminalView.CreateCaret();
		}

		public void ShowCaret() {
			this.m_CTRL_TerminalView.ShowCaret();
		}

		public void HideCaret() {
			this.m_CTRL_TerminalView.HideCaret();
		}

		public void DestroyCaret() {
			this.m_CTRL_TerminalView.DestroyCaret();
		}

		public Boolean CanCopyToClipboard {
			get {
				return !this.m_CTRL_TerminalView.TextArea.Selection.IsEmpty;
			}
		}

		public void SelectAll() {
			this.m_CTRL_TerminalView.SelectAll();
		}

		public String GetSelectedText() {
			return this.m_CTRL_TerminalView.SelectedText;
		}

		public void CopyToClipboard(Boolean bClearSelection = false) {
			this.m_CTRL_TerminalView.Copy();

			if (bClearSelection) {
				this.m_CTRL_TerminalView.SelectionLength = 0;
			}
		}

		/// <summary>
		/// Trimming is the default when the terminal has no options object. An empty result returns
		/// false and sends nothing. Otherwise the view jumps to the live screen, and the text is
		/// sent line by line through OnTextLine.
		/// </summary>
		public Boolean PasteFromClipboard() {
			String strText = SharedUtil.GetTextFromClipboard();

			if (this.m_TERM.OPT?.TrimClipboardPaste ?? true) {
				strText = strText.Trim();
			}

			if (string.IsNullOrEmpty(strText)) {
				return false;
			}

			this.m_CTRL_TerminalView.MoveToCurrentScreen();

			StringUtil.GetTextLines(strText, this.OnTextLine, null);

			return true;
		}

		/// <summary>
		/// Line text is sent as encoded text. Each line break goes through SendNewLine, so the
		/// terminal's newline mode decides the bytes rather than the clipboard's own line endings.
		/// Returning true lets the line splitter continue.
		/// </summary>
		private Boolean OnTextLine(String strLine, Boolean bHasLineEnd, Object objParam) {
			if (!string.IsNullOrEmpty(strLine)) {
				this.SendData_TEXT(strLine);
			}

			if (bHasLineEnd) {
				this.m_TERM.SendNewLine();
			}

			return true;
		}

		public void ClearScreen(Boolean bMoveCaretHome, Char? chFill = null) {
			this.m_CTRL_TerminalView.ClearScreen(bMoveCaretHome, chFill);
		}

		public void EraseScreen(EnumEraseMode enMode) {
			this.m_CTRL_TerminalView.EraseScreen(enMode);
		}

		public void FillScreen(Char chFill) {
			this.m_CTRL_TerminalView.FillScreen(chFill);
		}

		public void EraseLine(EnumEraseMode enMode) {
			this.m_CTRL_TerminalView.EraseLine(enMode);
		}

		public void DeleteLine(Int32 iCount) {
			this.m_CTRL_TerminalView.DeleteLine(iCount);
		}

		public void InsertLine(Int32 iCount) {
			this.m_CTRL_TerminalView.InsertLine(iCount);
		}

		public void EraseChar(Int32 iCount = 1) {
			this.m_CTRL_TerminalView.EraseChar(iCount);
		}

		public void DeleteChar(Int32 iCount) {
			this.m_CTRL_TerminalView.DeleteChar(iCount);
		}

		public void InsertChar(Char chIns, Int32 iCount) {
			this.m_CTRL_TerminalView.InsertChar(chIns, iCount);
		}

		public void SetScrollRange(Int32 iTopLineIndex = -1, Int32 iBottomLineIndex = -1) {
			this.m_CTRL_TerminalView.SetScrollRange(iTopLineIndex, iBottomLineIndex);
		}

		public void ScrollUp(Int32 iCount) {
			this.m_CTRL_TerminalView.ScrollUp(iCount);
		}

		public void ScrollDown(Int32 iCount) {
			this.m_CTRL_TerminalView.ScrollDown(iCount);
		}

		public void ClearScrollback(Int32 iSaveScrollbackCount) {
			this.m_CTRL_TerminalView.ClearScrollback(iSaveScrollbackCount);
		}

		public Boolean SwitchScreen(Boolean bIsAlt, Boolean bClearAltBuffer = true) {
			return this.m_CTRL_TerminalView.SwitchScreen(bIsAlt, bClearAltBuffer);
		}

		public void ResetScreenSwapBuffer() {
			this.m_CTRL_TerminalView.ResetScreenSwapBuffer();
		}

		public void SetFixedScreenMode(EnumFixedScreenMode enFixedScreenMode, Int32 iFixedScreenHeight = -1) {
			this.m_CTRL_TerminalView.SetFixedScreenMode(enFixedScreenMode, iFixedScreenHeight);
		}

		/// <summary>
		/// Runs the action synchronously on the UI thread, so the calling thread waits until it
		/// completes.
		/// </summary>
		public void DispatchToUI(Action ActionToDispatch) {
			this.Dispatcher.Invoke(ActionToDispatch);
		}

		public void DispatchMessageBox(String strMsg, String strTitle) {
		}

		/// <summary>
		/// An explicit message is treated as a client WebSocket error and written with repeated
		/// lines removed. Otherwise the text is looked up from the code and written as one line.
		/// When neither yields text, nothing is written; otherwise an empty status line comes first
		/// as a separator.
		/// </summary>
		public void ShowErrorMessage(EnumErrorCode enCode, String strErrorMsg = null) {
			String strErrorText = strErrorMsg;
			Boolean bIsClientWebSocketError = true;

			if (string.IsNullOrEmpty(strErrorText)) {
				bIsClientWebSocketError = false;
				strErrorText = IChLink.GetErrorText(enCode);
			}

			if (!string.IsNullOrEmpty(strErrorText)) {
				this.WriteStatusLine();

				if (!bIsClientWebSocketError) {
					this.WriteStatusLine(strErrorText);
				} else {
					StringUtil.RemoveRepeatedLines(strErrorText.Trim(), strStatusLine => {
						this.WriteStatusLine(strStatusLine);
					}, () => {
						this.WriteStatusLine();
					});
				}
			}
		}

		/// <summary>
		/// Together with m_iLastUpdateTickCount, this lets one document update span several
		/// BeginUpdate/EndUpdate pairs during a burst of output, so the view is not re-rendered for
		/// every chunk.
		/// </summary>
		private DispatcherTimer m_TIMER_EndUpdate;
		private Int32 m_iLastUpdateTickCount;

		/// <summary>
		/// Updates of this many bytes or fewer always close immediately in EndUpdate.
		/// </summary>
		private const Int32 _CONST_iDelayEndUpdate_MIN_SIZE = 64;
		private const Int32 _CONST_iDelayEndUpdate_WAIT_TIME = 100;

		/// <summary>
		/// The timer is created once and reused; Start restarts an already stopped timer.
		/// </summary>
		private void EndUpdateTimer_START() {
			if (this.m_TIMER_EndUpdate == null) {
				this.m_TIMER_EndUpdate = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(_CONST_iDelayEndUpdate_WAIT_TIME) };
				this.m_TIMER_EndUpdate.Tick += this.TIMER_OnEndUpdateTick;
			}

			this.m_TIMER_EndUpdate.Start();
		}

		/// <summary>
		/// The timer fires every 100 ms but closes the update only once more than 100 ms have
		/// passed since the last EndUpdate. The pending update therefore ends between roughly 100
		/// and 200 ms after the burst stops. It then trims scrollback, unless a selection would be
		/// disturbed, and shows the caret.
		/// </summary>
		private void TIMER_OnEndUpdateTick(object sender, EventArgs e) {
			if (Environment.TickCount - this.m_iLastUpdateTickCount > _CONST_iDelayEndUpdate_WAIT_TIME) {
				this.m_TIMER_EndUpdate?.Stop();

				this.m_CTRL_TerminalView.Document.EndUpdate();
				if (this.m_CTRL_TerminalView.TextArea.Selection.IsEmpty) {
					this.ClearScrollback(this.m_iScrollbackBufferSize);
				}

				this.m_CTRL_TerminalView.ShowCaret();
			}
		}

		/// <summary>
		/// While the timer runs, the document is already in update mode and the caret is already
		/// hidden, so nothing is done, which keeps begin and end calls balanced. For example, a
		/// chunk of 200 bytes arriving 30 ms after the previous EndUpdate starts the timer, and
		/// that EndUpdate and later ones leave the document open.
		/// </summary>
		public void BeginUpdate(Int32 iUpdateSize) {
			if (this.m_TIMER_EndUpdate?.IsEnabled == true) {
				return;
			}

			this.m_CTRL_TerminalView.HideCaret();
			this.m_CTRL_TerminalView.Document.BeginUpdate();

			if (iUpdateSize > _CONST_iDelayEndUpdate_MIN_SIZE
					&& Environment.TickCount - this.m_iLastUpdateTickCount < _CONST_iDelayEndUpdate_WAIT_TIME) {
				this.EndUpdateTimer_START();
			}
		}

		/// <summary>
		/// The view follows new output only when nothing is selected, so a selection is not
		/// scrolled away. The tick count is recorded before the early return, so every chunk
		/// extends the timer's quiet-period check.
		/// </summary>
		public void EndUpdate() {
			if (this.m_CTRL_TerminalView.TextArea.Selection.IsEmpty) {
				this.m_CTRL_TerminalView.ScrollToEnd();
			}

			this.m_iLastUpdateTickCount = Environment.TickCount;

			if (this.m_TIMER_EndUpdate?.IsEnabled == true) {
				return;
			}

			this.m_CTRL_TerminalView.Document.EndUpdate();
			// Scrollback is trimmed to the configured size only without a selection, because
			// trimming lines could shift the selected text.
			if (this.m_CTRL_TerminalView.TextArea.Selection.IsEmpty) {
				this.ClearScrollback(this.m_iScrollbackBufferSize);
			}

			this.m_CTRL_TerminalView.ShowCaret();
		}

		public void AttachFindTextBox(ChFindTextBox FindTextBox) {
			FindTextBox.Attach(this.m_CTRL_TerminalView);
		}

		/// <summary>
		/// The chosen code page is used both for encoding outgoing text here and for decoding in
		/// the terminal.
		/// </summary>
		public void SetCharacterEncoding(CodePage enCodePage) {
			this.m_enCodePage = enCodePage;
			this.m_TERM.SetCharacterEncoding(enCodePage);
		}

		/// <summary>
		/// Passing null for either callback reinstalls the discard version, so the send paths never
		/// call a null delegate.
		/// </summary>
		public void SetSendDataCallback(SendDataCallback SendDataFunc = null, Action SendBreakFunc = null) {
			this.m_CALLBACK_SendData = SendDataFunc ?? SendData_IGNORE;
			this.m_CALLBACK_SendBreak = SendBreakFunc ?? SendBreak_IGNORE;
		}

		protected static void SendData_IGNORE(Byte[] ARR_btSend, Int32 iOffset, Int32 iSize) { /* Ignore Output */ }

		protected static void SendBreak_IGNORE() { /* Ignore Output */ }

		/// <summary>
		/// When bSupressLocalEcho is set, it also applies to the appended newline.
		/// </summary>
		public void SendText(String strText, Boolean bAppendNewLine, Boolean bSupressLocalEcho = false) {
			this.SendData_TEXT(strText, bSupressLocalEcho);

			if (bAppendNewLine) {
				this.m_TERM.SendNewLine(bSupressLocalEcho);
			}
		}

		/// <summary>
		/// The text is encoded into the shared buffer, and only the first iByteCount bytes are
		/// valid. Those bytes are echoed locally, when enabled and not suppressed, before they are
		/// sent.
		/// </summary>
		protected void SendData_TEXT(String strSend, Boolean bSupressLocalEcho = false) {
			if (!string.IsNullOrEmpty(strSend)) {
				Int32 iByteCount = CharacterEncoding.GetAsByteArray(strSend, this.m_enCodePage, ref this.m_ARR_btText);

				if (iByteCount > 0) {
					if (!bSupressLocalEcho && this.m_TERM.IsLocalEchoEnabled) {
						this.m_TERM.ProcessLocalEcho(this.m_ARR_btText, 0, iByteCount);
					}

					this.SendData_RAW(this.m_ARR_btText, 0, iByteCount);
				}
			}
		}

		protected void SendData_RAW(Byte[] ARR_btSend) {
			this.SendData_RAW(ARR_btSend, 0, ARR_btSend.Length);
		}

		protected void SendData_RAW(Byte[] ARR_btSend, Int32 iOffset, Int32 iSize) {
			this.m_CALLBACK_SendData(ARR_btSend, iOffset, iSize);
		}

		protected void SendBreak() {
			this.m_CALLBACK_SendBreak();
		}

		/// <summary>
		/// Only single-byte sends are echoed locally, and only printable bytes (32 and up),
		/// backspace (8) or tab (9). Multi-byte sequences such as cursor keys are sent without
		/// echo.
		/// </summary>
		protected void SendData_ECHO(Byte[] ARR_btSend, Boolean bSupressLocalEcho = false) {
			if (ARR_btSend.Length == 0) {
				return;
			}

			if (ARR_btSend.Length == 1 && !bSupressLocalEcho && this.IsLocalEchoEnabled) {
				if (ARR_btSend[0] >= 32 || ARR_btSend[0] == 8 || ARR_btSend[0] == 9) {
					this.m_TERM.ProcessLocalEcho(ARR_btSend);
				}
			}

			this.SendData_RAW(ARR_btSend);
		}

		/// <summary>
		/// With left Alt acting as Unix meta, the escape key's mapping is sent first and the text
		/// follows without local echo. If that mapping is null, the input is dropped.
		/// </summary>
		private void OnTextInput(String strText) {
			if (this.IsLeftAltKeyDownForUnixMeta()) {
				Byte[] ARR_btUnixMetaPrefix = this.GetUnixMetaPrefix();

				if (ARR_btUnixMetaPrefix != null) {
					this.SendData_RAW(ARR_btUnixMetaPrefix);
					this.SendData_TEXT(strText, true);
				}

				return;
			}

			this.SendData_TEXT(strText);
		}

		/// <summary>
		/// Returns true when the key was consumed. Input is ignored while the session is closed.
		/// View shortcuts are checked first, then fixed key groups, then control combinations, then
		/// plain keys. When the Unix-meta prefix applies, Alt is removed from the modifiers, so
		/// Alt+X is handled like X with the prefix in front.
		/// </summary>
		private Boolean OnKeyInput(Key enKey, ModifierKeys enModKeys) {
			if (this.m_bIsSessionClosed) {
				return false;
			}

			if (this.m_CTRL_TerminalView.ProcessShortcutKeys(enKey, enModKeys)) {
				return true;
			}

			Byte[] ARR_btUnixMetaPrefix = null;

			if (enModKeys.HasFlag(ModifierKeys.Alt)) {
				if (this.IsLeftAltKeyDownForUnixMeta()) {
					enModKeys &= ~ModifierKeys.Alt;
					ARR_btUnixMetaPrefix = this.GetUnixMetaPrefix();
				}
			}

			switch (enKey) {
				case Key.F1:
				case Key.F2:
				case Key.F3:
				case Key.F4:
				case Key.F5:
				case Key.F6:
				case Key.F7:
				case Key.F8:
				case Key.F9:
				case Key.F10:
				case Key.F11:
				case Key.F12:
				case Key.F13:
				case Key.F14:
				case Key.F15:
				case Key.F16:
				case Key.F17:
				case Key.F18:
				case Key.F19:
				case Key.F20:
				case Key.F21:
				case Key.F22:
				case Key.F23:
				case Key.F24:
					// Function keys are mapped only when unmodified or with Shift alone; other
					// combinations are left to the caller.
					if (enModKeys == ModifierKeys.None || enModKeys == ModifierKeys.Shift) {
						this.SendVirtualKeyBytes(this.KeyMap_GET(enKey, enModKeys), ARR_btUnixMetaPrefix);
						return true;
					}
					return false;

				case Key.Back:
				case Key.PageUp:
				case Key.PageDown:
				case Key.End:
				case Key.Home:
				case Key.Left:
				case Key.Up:
				case Key.Right:
				case Key.Down:
				case Key.Insert:
				case Key.Delete:
				case Key.NumPad0:
				case Key.NumPad1:
				case Key.NumPad2:
				case Key.NumPad3:
				case Key.NumPad4:
				case Key.NumPad5:
				case Key.NumPad6:
				case Key.NumPad7:
				case Key.NumPad8:
				case Key.NumPad9:
				case Key.Multiply:
				case Key.Add:
				case Key.Subtract:
				case Key.Decimal:
				case Key.Divide:
				case Key.NumLock:
					// Ctrl+Backspace uses the raw Delete mapping instead of the configured key
					// map.
					if (enModKeys == ModifierKeys.Control && enKey == Key.Back) {
						this.SendVirtualKeyBytes(IChKeyMap.GetRawKeyMap(Key.Delete, enModKeys), ARR_btUnixMetaPrefix);
						return true;
					}
					if (enModKeys == ModifierKeys.None || enModKeys == ModifierKeys.Control) {
						this.SendVirtualKeyBytes(this.KeyMap_GET(enKey, enModKeys), ARR_btUnixMetaPrefix);
						return true;
					}
					return false;

				case Key.Enter:
					// Ctrl+Enter sends a fixed CR/LF pair. Plain Enter goes through SendNewLine so
					// the terminal's newline mode applies, and with the meta prefix local echo is
					// suppressed.
					if (enModKeys == ModifierKeys.Control) {
						this.SendVirtualKeyBytes(ASCII.ARRAY.CTRL_CRLF, ARR_btUnixMetaPrefix);
						return true;
					}

					if (ARR_btUnixMetaPrefix != null) {
						this.SendData_RAW(ARR_btUnixMetaPrefix);
						this.m_TERM.SendNewLine(true);
						return true;
					}

					this.m_TERM.SendNewLine();
					return true;

				case Key.Cancel:
					this.SendBreak();
					return true;

				case Key.Space:
					// Ctrl+Space sends a NUL byte; Space with other modifiers falls through to the
					// generic handling below.
					if (enModKeys == ModifierKeys.Control) {
						this.SendVirtualKeyBytes(new Byte[] { 0x00 }, ARR_btUnixMetaPrefix);
						return true;
					}
					break;
			}

			// Any Ctrl or Ctrl+Shift combination is consumed and returns true, even when no
			// control byte matches. Letters map to their position in the alphabet, so Ctrl+C gives
			// 3 and Ctrl+Shift+C also gives 3.
			if (enModKeys == ModifierKeys.Control || enModKeys == (ModifierKeys.Control | ModifierKeys.Shift)) {
				Int32 iByteCode = -1;

				// Win32 터미널에서 Ctrl+2는 @(0)이므로, @(0)을 Ctrl+2로 변경함.
				Char? chKey = this.GetVirtualKeyAsChar(enKey, enModKeys);

				switch (chKey) {
					case '2': case '@':
						iByteCode = 0;
						break;

					case '3': case '[':
						iByteCode = 27;
						break;

					case '4': case '\\':
						iByteCode = 28;
						break;

					case '5': case ']':
						iByteCode = 29;
						break;

					case '6': case '^':
						iByteCode = 30;
						break;

					case '7': case '_':
						iByteCode = 31;
						break;

					// Maps to DEL (127) instead of a control byte in the 0 to 31 range.
					case '8': case '?':
						iByteCode = 127;
						break;

					case var _ when chKey >= 'a' && chKey <= 'z':
						iByteCode = chKey!.Value - (Int32) 'a' + 1;
						break;

					case var _ when chKey >= 'A' && chKey <= 'Z':
						iByteCode = chKey!.Value - (Int32) 'A' + 1;
						break;
				}

				if (iByteCode >= 0) {
					this.SendVirtualKeyBytes([(Byte) iByteCode], ARR_btUnixMetaPrefix);
				}

				return true;
			}

			// Plain or shifted keys first try the key map. Failing that, and only with the meta
			// prefix, the key's character is sent after the prefix. This is needed because
			// Alt-held keys may not arrive as text input.
			if (enModKeys == ModifierKeys.None || enModKeys == ModifierKeys.Shift) {
				Byte[] ARR_btOutput = this.KeyMap_GET(enKey, enModKeys);

				if (ARR_btOutput != null) {
					this.SendVirtualKeyBytes(ARR_btOutput, ARR_btUnixMetaPrefix);
					return true;
				}

				if (ARR_btUnixMetaPrefix != null) {
					Char? chKey = this.GetVirtualKeyAsChar(enKey, enModKeys);

					if (chKey != null) {
						this.SendVirtualKeyBytes([(Byte) chKey], ARR_btUnixMetaPrefix);
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Requires both the terminal option and the physical left Alt key; right Alt is never
		/// treated as meta.
		/// </summary>
		private Boolean IsLeftAltKeyDownForUnixMeta() {
			return this.m_TERM.OPT.UseLeftAltAsUnixMeta && Keyboard.IsKeyDown(Key.LeftAlt);
		}

		private Byte[] GetUnixMetaPrefix() {
			return IChKeyMap.GetRawKeyMap(Key.Escape, ModifierKeys.None);
		}

		/// <summary>
		/// Translates a key to the character a US-style layout or a Swedish, Danish or Finnish
		/// layout would produce, chosen by the current input language. Letters and digit keys are
		/// computed from their position in the WPF Key enumeration. Other keys are looked up by
		/// Win32 virtual-key code in two-character strings, where index 0 is unshifted and index 1
		/// is shifted. Unlisted keys return null.
		/// </summary>
		private Char? GetVirtualKeyAsChar(Key enKey, ModifierKeys enKeyMod) {
			Int32 iIndex;
			if ((Int32) enKey >= 44 && (Int32) enKey <= 69) { // 'A' .. 'Z'
				iIndex = (Int32) enKey - 44;
				return enKeyMod.HasFlag(ModifierKeys.Shift) ? (Char) ((UInt16) 'A' + iIndex) : (Char) ((UInt16) 'a' + iIndex);
			}
			if ((Int32) enKey >= 34 && (Int32) enKey <= 43) { // '0' .. '9'
				iIndex = (Int32) enKey - 34;

				if (!enKeyMod.HasFlag(ModifierKeys.Shift)) {
					return (Char) ((UInt16) '0' + iIndex);
				}

				String strInputLang = InputLanguageManager.Current.CurrentInputLanguage.TwoLetterISOLanguageName;

				if (strInputLang == "sv" || strInputLang == "da" || strInputLang == "fi") {
					// Shift+digit picks the character at the digit's index. For example, Shift+2
					// gives '"' here and '@' in the other table.
					return @"=!""#¤%&/()"[iIndex];
				} else {
					return @")!@#$%^&*("[iIndex];
				}
			}

			iIndex = enKeyMod.HasFlag(ModifierKeys.Shift) ? 1 : 0;

			String strIL = InputLanguageManager.Current.CurrentInputLanguage.TwoLetterISOLanguageName;

			if (strIL == "sv" || strIL == "da" || strIL == "fi") {
				switch (KeyInterop.VirtualKeyFromKey(enKey)) {
					case 220: return @"§½"[iIndex];
					case 187: return @"+?"[iIndex];
					case 226: return @"<>"[iIndex];
					case 188: return @",;"[iIndex];
					case 190: return @".:"[iIndex];
					case 189: return @"-_"[iIndex];
				}
			} else {
				switch (KeyInterop.VirtualKeyFromKey(enKey)) {
					case 192: return @"`~"[iIndex];
					case 189: return @"-_"[iIndex];
					case 187: return @"=+"[iIndex];
					case 219: return @"[{"[iIndex];
					case 221: return @"]}"[iIndex];
					case 220: return @"\|"[iIndex];
					case 186: return @";:"[iIndex];
					case 222: return @"'"""[iIndex];
					case 188: return @",<"[iIndex];
					case 190: return @".>"[iIndex];
					case 191: return @"/?"[iIndex];
				}
			}

			return null;
		}

		/// <summary>
		/// Chooses between the normal and alternate sequence for a key, then asks the key map, so
		/// it requires ApplyConfigurationProfile to have set m_KeyMap. Modified F1 to F12 use the
		/// alternate table. Cursor keys use it in application cursor mode. Number-pad keys use it
		/// only when application keypad mode is on and the key map emulates the terminal keypad.
		/// </summary>
		public Byte[] KeyMap_GET(Key enKey, ModifierKeys enModKeys) {
			Boolean bIsNormalMode = true;

			switch (enKey) {
				case Key.F1:
				case Key.F2:
				case Key.F3:
				case Key.F4:
				case Key.F5:
				case Key.F6:
				case Key.F7:
				case Key.F8:
				case Key.F9:
				case Key.F10:
				case Key.F11:
				case Key.F12:
					if (enModKeys != ModifierKeys.None) {
						bIsNormalMode = false;
					}
					break;

				case Key.F13:
				case Key.F14:
				case Key.F15:
				case Key.F16:
				case Key.F17:
				case Key.F18:
				case Key.F19:
				case Key.F20:
				case Key.F21:
				case Key.F22:
				case Key.F23:
				case Key.F24:
					bIsNormalMode = false;
					// F13 to F24 are rewritten as F1 to F12 in the alternate table. For example,
					// F15 is looked up as the alternate F3.
					enKey = Key.F1 + (enKey - Key.F13);
					break;

				case Key.End:
				case Key.Home:
				case Key.Left:
				case Key.Up:
				case Key.Right:
				case Key.Down:
					if (this.m_TERM.TerminalFeatures_ISSET(EnumTerminalFeature.AppCursor)) {
						bIsNormalMode = false;
					}
					break;

				case Key.Back:
				case Key.PageUp:
				case Key.PageDown:
				case Key.Insert:
				case Key.Delete:
					break;

				default:
					if (IChKeyMap.IsNumberPadKey(enKey)) {
						if (this.m_TERM.TerminalFeatures_ISSET(EnumTerminalFeature.AppKeypad) && this.m_KeyMap.EmulTermKeypad) {
							bIsNormalMode = false;
						}
					}
					break;
			}

			return this.m_KeyMap.GetKeyMap(enKey, this.m_enCodePage, bIsNormalMode, enModKeys);
		}

		/// <summary>
		/// A null sequence sends nothing and returns false. With a meta prefix, both parts are sent
		/// raw without local echo; otherwise the sequence goes through the echo rules in
		/// SendData_ECHO.
		/// </summary>
		private Boolean SendVirtualKeyBytes(Byte[] ARR_btSend, Byte[] ARR_btUnixMetaPrefix = null) {
			if (ARR_btSend == null) {
				return false;
			}

			if (ARR_btUnixMetaPrefix != null) {
				this.SendData_RAW(ARR_btUnixMetaPrefix);
				this.SendData_RAW(ARR_btSend);
				return true;
			}

			this.SendData_ECHO(ARR_btSend);

			return true;
		}

		private IChTerminal m_TERM;

		public IChTerminal TERM {
			get { return this.m_TERM; }
		}

		/// <summary>
		/// The size is read when output is finished to trim scrollback; setting it does not trim
		/// existing lines immediately.
		/// </summary>
		public Int32 ScrollbackBufferSize {
			get {
				return this.m_iScrollbackBufferSize;
			}
			set {
				this.m_iScrollbackBufferSize = value;
			}
		}

		public Boolean IsAlternateScreenBuffer {
			get { return this.m_CTRL_TerminalView.IsAlternateScreenBuffer; }
		}

		public Int32 WidthInChar {
			get { return this.m_CTRL_TerminalView.GridWidth; }
		}

		public Int32 HeightInChar {
			get { return this.m_CTRL_TerminalView.GridHeight; }
		}

		public Int32 WidthInPixel {
			get { return (Int32) this.m_CTRL_TerminalView.ActualWidth; }
		}

		public Int32 HeightInPixel {
			get { return (Int32) this.m_CTRL_TerminalView.ActualHeight; }
		}

		public CodePage CodePage {
			get { return this.m_enCodePage; }
		}

		public Boolean IsLineAutoWrapEnabled {
			get { return this.m_TERM.IsLineAutoWrapEnabled; }
			set { this.m_TERM.IsLineAutoWrapEnabled = value; }
		}

		public Boolean IsLocalEchoEnabled {
			get { return this.m_TERM.IsLocalEchoEnabled; }
			set { this.m_TERM.IsLocalEchoEnabled = value; }
		}

		public Boolean IsHexModeEnabled {
			get { return this.m_TERM.IsHexModeEnabled; }
			set { this.m_TERM.IsHexModeEnabled = value; }
		}

		public Boolean IsMacroRunning {
			get { return this.m_TERM.IsMacroRunning(); }
		}

		public Boolean IsSessionClosed {
			get {
				return this.m_bIsSessionClosed;
			}
			// Closing the session removes the scroll notice, whose wording depends on whether the
			// session is open.
			set {
				this.m_bIsSessionClosed = value;

				if (value) {
					this.ScrollChangedMsgLine_REMOVE();
				}
			}
		}

		public TerminalView.EnumLineTrimMode LineTrimMode {
			get {
				return this.m_CTRL_TerminalView.LineTrimMode;
			}
			set {
				this.m_CTRL_TerminalView.LineTrimMode = value;
			}
		}

		public void Write(String strText) {
			this.m_CTRL_TerminalView.Write(strText);
		}

		/// <summary>
		/// Formats only when arguments are given, so braces in plain text are kept literally. With
		/// no text at all, a single null line is passed on, which ShowErrorMessage uses as a
		/// separator.
		/// </summary>
		public void WriteStatusLine(String strTextFormat = null, params String[] ARR_strArgs) {
			if (!string.IsNullOrEmpty(strTextFormat) && ARR_strArgs.Length > 0) {
				strTextFormat = string.Format(strTextFormat, ARR_strArgs);
			}
			this.WriteStatusMultiLines(strTextFormat);
		}

		/// <summary>
		/// The lines are recorded in the session capture on the calling thread, then written to the
		/// view synchronously on the UI thread.
		/// </summary>
		public void WriteStatusMultiLines(params String[] ARR_strLines) {
			this.m_TERM.SessionDataCapture_WriteStatusLines(ARR_strLines);
			this.DispatchToUI(() => {
				this.m_CTRL_TerminalView.WriteStatusMultiLines(ARR_strLines);
			});
		}

		private Color m_clDefaultForeground;
		private Color m_clDefaultBackground;

		/// <summary>
		/// Replaces the view's brush with a new frozen one. When bSetAsDefault is set, the colour
		/// also becomes the one ResetForegroundColor restores.
		/// </summary>
		public void SetForegroundColor(Color clNewColor, Boolean bSetAsDefault = false) {
			if (bSetAsDefault) {
				this.m_clDefaultForeground = clNewColor;
			}
			this.m_CTRL_TerminalView.Foreground = new SolidColorBrush(clNewColor);
			this.m_CTRL_TerminalView.Foreground.Freeze();
		}

		public void SetBackgroundColor(Color clNewColor, Boolean bSetAsDefault = false) {
			if (bSetAsDefault) {
				this.m_clDefaultBackground = clNewColor;
			}
			this.m_CTRL_TerminalView.Background = new SolidColorBrush(clNewColor);
			this.m_CTRL_TerminalView.Background.Freeze();
		}

		public void ResetForegroundColor() {
			this.m_CTRL_TerminalView.Foreground = new SolidColorBrush(this.m_clDefaultForeground);
			this.m_CTRL_TerminalView.Foreground.Freeze();
		}

		public void ResetBackgroundColor() {
			this.m_CTRL_TerminalView.Background = new SolidColorBrush(this.m_clDefaultBackground);
			this.m_CTRL_TerminalView.Background.Freeze();
		}

		public void CurrentTextAttribute_REMOVE() {
			this.m_CTRL_TerminalView.CurrentTextAttribute_REMOVE();
		}

		public void CurrentTextAttribute_SET(EnumTextAttribute enAttr) {
			this.m_CTRL_TerminalView.CurrentTextAttribute_SET(enAttr);
		}

		public void CurrentTextAttribute_CLEAR(EnumTextAttribute enAttr) {
			this.m_CTRL_TerminalView.CurrentTextAttribute_CLEAR(enAttr);
		}

		/// <summary>
		/// Maps the eight basic terminal colour indexes to palette entries, with bright variants
		/// when bHighIntensity is set. For example, index 1 gives Red when bright and DarkRed
		/// otherwise. Other indexes return null, and callers then leave the colour unchanged.
		/// </summary>
		protected EnumColor? GetColorFromTerminalColorIndex(Int32 iTerminalColorIndex, Boolean bHighIntensity) {
			if (bHighIntensity) {
				switch (iTerminalColorIndex) {
					case 0: return EnumColor.DarkGray;
					case 1: return EnumColor.Red;
					case 2: return EnumColor.Green;
					case 3: return EnumColor.Yellow;
					case 4: return EnumColor.Blue;
					case 5: return EnumColor.Magenta;
					case 6: return EnumColor.Cyan;
					case 7: return EnumColor.White;
				}
			} else {
				switch (iTerminalColorIndex) {
					case 0: return EnumColor.Black;
					case 1: return EnumColor.DarkRed;
					case 2: return EnumColor.DarkGreen;
					case 3: return EnumColor.DarkYellow;
					case 4: return EnumColor.DarkBlue;
					case 5: return EnumColor.DarkMagenta;
					case 6: return EnumColor.DarkCyan;
					case 7: return EnumColor.Gray;
				}
			}

			return null;
		}

		public void CurrentTextAttribute_SetForegroundWithTerminalColorIndex(Int32 iColorIndex, Boolean bHighIntensity) {
			EnumColor? uiColor = this.GetColorFromTerminalColorIndex(iColorIndex, bHighIntensity);

			if (uiColor != null) {
				this.m_CTRL_TerminalView.SetForeground(uiColor.Value);
			}
		}

		public void CurrentTextAttribute_SetForegroundWithTerminalColor256(Int32 iColorIndex) {
			this.m_CTRL_TerminalView.SetForegroundWithColorIndex256(iColorIndex);
		}

		/// <summary>
		/// Components outside the range 0 to 255 cause the whole request to be ignored, rather than
		/// clamped.
		/// </summary>
		public void CurrentTextAttribute_SetForegroundWithRGB(Int32 iColorR, Int32 iColorG, Int32 iColorB) {
			if (iColorR >= 0 && iColorR <= 255 && iColorG >= 0 && iColorG <= 255 && iColorB >= 0 && iColorB <= 255) {
				this.m_CTRL_TerminalView.SetForeground(Color.FromArgb(0xFF, (Byte) iColorR, (Byte) iColorG, (Byte) iColorB));
			}
		}

		public void CurrentTextAttribute_ResetForeground() {
			this.m_CTRL_TerminalView.ResetForeground();
		}

		public void CurrentTextAttribute_SetBackgroundWithTerminalColorIndex(Int32 iColorIndex, Boolean bHighIntensity) {
			EnumColor? uiColor = this.GetColorFromTerminalColorIndex(iColorIndex, bHighIntensity);

			if (uiColor != null) {
				this.m_CTRL_TerminalView.SetBackground(uiColor.Value);
			}
		}

		public void CurrentTextAttribute_SetBackgroundWithTerminalColor256(Int32 iColorIndex) {
			this.m_CTRL_TerminalView.SetBackgroundWithColorIndex256(iColorIndex);
		}

		public void CurrentTextAttribute_SetBackgroundWithRGB(Int32 iColorR, Int32 iColorG, Int32 iColorB) {
			if (iColorR >= 0 && iColorR <= 255 && iColorG >= 0 && iColorG <= 255 && iColorB >= 0 && iColorB <= 255) {
				this.m_CTRL_TerminalView.SetBackground(Color.FromArgb(0xFF, (Byte) iColorR, (Byte) iColorG, (Byte) iColorB));
			}
		}

		public void CurrentTextAttribute_ResetBackground() {
			this.m_CTRL_TerminalView.ResetBackground();
		}

		public EnumTextAttribute GetCurrentTextAttributes(out Color clForeground, out Color clBackground) {
			return this.m_CTRL_TerminalView.GetCurrentTextAttributes(out clForeground, out clBackground);
		}

		public void SetCurrentTextAttributes(EnumTextAttribute enTextAttribute, Color clForeground, Color clBackground) {
			this.m_CTRL_TerminalView.SetCurrentTextAttributes(enTextAttribute, clForeground, clBackground);
		}

		/// <summary>
		/// Exposes the scale as a whole percentage, so a scale of 1.25 reads as 125. Setting 125
		/// applies 1.25, subject to the clamping in UpdateFontSize.
		/// </summary>
		public Int32 FontSizeScale {
			get {
				return (Int32) (this.m_dFontSizeScale * 100d);
			}
			set {
				this.UpdateFontSize(value / 100d);
			}
		}

		/// <summary>
		/// Each step changes the scale by five percent, the same step as one Ctrl+wheel notch.
		/// </summary>
		public void FontSize_ScaleUp() {
			this.UpdateFontSize(this.m_dFontSizeScale + 0.05d);
		}

		public void FontSize_ScaleDown() {
			this.UpdateFontSize(this.m_dFontSizeScale - 0.05d);
		}

		public void FontSize_ScaleReset() {
			this.UpdateFontSize(1d);
		}

		private Double m_dDefaultFontSize;

		/// <summary>
		/// Keeps the current zoom scale when a new base size arrives, so a profile change does not
		/// reset the zoom.
		/// </summary>
		private void InitFontSize(Double dNewFontSize) {
			this.m_dDefaultFontSize = dNewFontSize;
			this.UpdateFontSize(this.m_dFontSizeScale);
		}

		/// <summary>
		/// The scale is clamped between min(2, base)/base and 2, and rounded to two decimals. For a
		/// 16-pixel base, it stays between 0.125 and 2, and a scale of 1.5 gives a font size of 24.
		/// Before a base size is known, the scale is stored unclamped and applied later by
		/// InitFontSize.
		/// </summary>
		private void UpdateFontSize(Double dNewFontSizeScale) {
			if (this.m_dDefaultFontSize > 0d) {
				this.m_dFontSizeScale = Math.Round(Math.Clamp(dNewFontSizeScale, Math.Min(2d, this.m_dDefaultFontSize) / this.m_dDefaultFontSize, 2d), 2);
				this.FontSize = Math.Round(this.m_dDefaultFontSize * this.m_dFontSizeScale);
			} else {
				this.m_dFontSizeScale = dNewFontSizeScale;
			}
		}

		protected override void OnPreviewMouseWheel(MouseWheelEventArgs e) {
			// Ctrl+wheel zooms only once a base size exists. A standard 120-unit notch adds
			// 120/2400 = 0.05 to the scale, and the event is handled so the view does not also
			// scroll.
			if (this.m_dDefaultFontSize > 0d && Keyboard.Modifiers == ModifierKeys.Control) {
				e.Handled = true;
				this.UpdateFontSize(this.m_dFontSizeScale + e.Delta / (120.0d * 20d));
				return;
			}
			base.OnPreviewMouseWheel(e);
		}
	}

	public partial class TerminalScreen {
		/// <summary>
		/// Explicit interface implementation that exposes the control's own UI dispatcher to the
		/// terminal.
		/// </summary>
		Dispatcher IIChTerminalScreen.Dispatcher
				=> this.Dispatcher;
	}
}
