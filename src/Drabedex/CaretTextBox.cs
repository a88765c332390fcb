/*
 * Implements a terminal input box that sits at the terminal caret and passes keystrokes and typed
 * text to two host callbacks. While an IME composition is in progress, or when always-local
 * editing is on, it switches into a visible local-edit mode. Outside that mode, typed text reaches
 * the host at once. In local-edit mode the text stays in the box until Enter, a space at the end,
 * focus loss or a mode change calls FlushText, and emptying the box ends the mode. An attached
 * TerminalCaretLayer mirrors the box's position, colour, focus and visibility, and is hidden while
 * the box itself is shown.
 */
using ValvoVia.Text;
using System.Windows.Media;

namespace ValvoVia.Terminal
{
    /// <summary>
    /// A TextBox that is normally transparent and only becomes visible while text is being edited
    /// locally.
    /// </summary>
    public class CaretTextBox : System.Windows.Controls.TextBox
    {
        /// <summary>
        /// Brush for the border and the visible caret during local editing; assigning it also sets
        /// BorderBrush through OnPropertyChanged.
        /// </summary>
        public static readonly System.Windows.DependencyProperty InputReadyBrushProperty =
            System.Windows.DependencyProperty.Register(
                "InputReadyBrush",
                typeof(System.Windows.Media.Brush),
                typeof(CaretTextBox));
        public System.Windows.Media.Brush InputReadyBrush
        {
            get
            {
                return (System.Windows.Media.Brush)GetValue(InputReadyBrushProperty);
            }
            set
            {
                SetValue(InputReadyBrushProperty, value);
            }
        }

        public bool AlwaysLocalEdit
        {
            get
            {
                return m_bAlwaysLocalEdit;
            }
            set
            {
                // Pending text is delivered under the old mode before the new mode decides how
                // later input is handled.
                FlushText();
                m_bAlwaysLocalEdit = value;
            }
        }

        /// <summary>
        /// Receives text for the host; it starts as a no-op, so text typed before
        /// SetUserInputCallback is discarded.
        /// </summary>
        private TextInputCallback m_CALLBACK_OnTextInput;
        /// <summary>
        /// Receives keys for the host; its return value decides whether the key event is marked
        /// handled.
        /// </summary>
        private KeyInputCallback m_CALLBACK_OnKeyInput;
        private TerminalCaretLayer m_TerminalCaretLayer;
        private bool m_bAlwaysLocalEdit;
        /// <summary>
        /// True between LocalEdit_START and LocalEdit_END, while the box is opaque and the caret
        /// layer is hidden.
        /// </summary>
        private bool m_bLocalEditStarted;
        /// <summary>
        /// When false, losing focus leaves the caret layer's focused visual on.
        /// </summary>
        private bool m_bIsInputFocusVisualEnabled;

        public CaretTextBox()
        {
            m_CALLBACK_OnTextInput = OnTextInput_IGNORE;
            m_CALLBACK_OnKeyInput = OnKeyInput_IGNORE;
            m_bIsInputFocusVisualEnabled = true;
            // With an undo limit of 0 no undo history is kept, since text is handed off rather
            // than edited over time.
            this.UndoLimit = 0;
            this.ContextMenu = null;
            this.BorderThickness = new System.Windows.Thickness();
            // TextInputStart fires before the text is inserted, which lets OnTextInputStart enter
            // local-edit mode before an IME composition shows up in the box.
            System.Windows.Input.TextCompositionManager.AddTextInputStartHandler(this, OnTextInputStart);
            // Lets OnPreviewExecutedCommand intercept insert toggling and paste before the TextBox
            // runs them.
            System.Windows.Input.CommandManager.AddPreviewExecutedHandler(this, OnPreviewExecutedCommand);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Set after the template is applied so it overrides any padding the template supplies.
            Padding = new System.Windows.Thickness(-2, 0, -2, 0);
        }

        protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == InputReadyBrushProperty)
            {
                // Keeps the border in step with the input colour, including when
                // SetInputReadyBrush assigns a new brush.
                BorderBrush = InputReadyBrush;
            }
            else if (e.Property == IsKeyboardFocusedProperty)
            {
                // Keyboard focus changes drive the caret layer's focused visual directly, even
                // when the focus visual is disabled.
                UpdateInputReadyBrush((bool)e.NewValue);
            }
        }

        public void EnableInputFocusVisual(bool bEnable)
        {
            // Disabling forces the focused visual on at once; enabling changes nothing until the
            // next focus change.
            m_bIsInputFocusVisualEnabled = bEnable;
            if (m_bIsInputFocusVisualEnabled == false)
            {
                //Keep Overlay visible
                UpdateInputReadyBrush(true);
            }
        }

        protected override void OnGotFocus(System.Windows.RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            UpdateInputReadyBrush(true);
        }

        protected override void OnLostFocus(System.Windows.RoutedEventArgs e)
        {
	        base.OnLostFocus(e);
	        // Pending text is sent first so that a focus change never leaves it in the box.
	        FlushText();

	        //Ignore when left mouse button is down
	        if(System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed) 
	        { 
		        // While the left button is held, focus may have moved to an element whose parent
		        // also contains this box; in that case the focused visual is left unchanged.
		        System.Windows.DependencyObject FocusedParent = (System.Windows.Input.Keyboard.FocusedElement as System.Windows.FrameworkElement)?.Parent;
		        CaretTextBox TextBox = FocusedParent == null ? null : UIHelper.FindFirstVisualTreeChild<CaretTextBox>(FocusedParent);
		        if(TextBox == this)
		        {
			        //View over this TextBox. Don't change the brush.
			        return; 
		        }
	        }

	        // The unfocused visual is applied only when the focus visual is enabled.
	        if(m_bIsInputFocusVisualEnabled)
	        {
		        UpdateInputReadyBrush(false);
	        }
        }

        public void SetInputReadyBrush(System.Windows.Media.Color clNewColor)
        {
            SolidColorBrush CurrentBrush = InputReadyBrush as SolidColorBrush;
            // Rebuilds the brushes only when the current brush is not a SolidColorBrush of exactly
            // this colour.
            if (CurrentBrush == null || CurrentBrush.Color != clNewColor)
            {
                // clNewColor is a struct copy, so the fixed alpha of 0xD8 (216 of 255) reaches the
                // brushes and the caret layer but not the caller's value.
                clNewColor.A = 0xD8;
                InputReadyBrush = new SolidColorBrush(clNewColor);
                InputReadyBrush.Freeze();
                // Background and selection use lighter versions of the same colour, at lightness
                // 0.6 and 0.8, and every brush is frozen.
                Background = new SolidColorBrush(ColorUtil.AdjustLightness(clNewColor, 0.6));
                Background.Freeze();
                SelectionBrush = new SolidColorBrush(ColorUtil.AdjustLightness(clNewColor, 0.8));
                SelectionBrush.Freeze();

                m_TerminalCaretLayer?.SetCaretBrush(clNewColor);
            }
        }

        public void SetTerminalCaretLayer(TerminalCaretLayer layer)
        {
            m_TerminalCaretLayer = layer;
        }

        private void UpdateInputReadyBrush(bool bFocused)
        {
            m_TerminalCaretLayer?.SetFocusedVisual(bFocused);
        }

        public void SetCaretPosition(double dPosX, double dPosY)
        {
            // Skips the work when the box is already at this position; otherwise a new frozen
            // TranslateTransform moves it and the caret layer follows.
            if (RenderTransform is System.Windows.Media.TranslateTransform CaretPos && CaretPos.X == dPosX && CaretPos.Y == dPosY)
            {
                return;
            }

            RenderTransform = new TranslateTransform
            {
                X = dPosX,
                Y = dPosY
            };
            RenderTransform.Freeze();

            m_TerminalCaretLayer?.SetCaretPosition(dPosX, dPosY);
        }

        public void Show(bool bShow = true)
        {
            Visibility = bShow ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Opacity 0 means local editing is not active; only then does the caret layer follow
            // the box's visibility, because LocalEdit_START keeps the layer hidden during editing.
            if (Opacity == 0.0)
            {
                m_TerminalCaretLayer?.Show(bShow);
            }
        }

        private static void OnTextInput_IGNORE(string strText)
        {
        }

        /// <summary>
        /// The default key callback reports every key as handled, so keys are swallowed until a
        /// real callback is set.
        /// </summary>
        private static bool OnKeyInput_IGNORE(System.Windows.Input.Key enKey, System.Windows.Input.ModifierKeys enModifierKeyFlags)
        {
            return true;
        }

        public void SetUserInputCallback(TextInputCallback OnTextInput, KeyInputCallback OnKeyInput)
        {
            m_CALLBACK_OnTextInput = OnTextInput;
            m_CALLBACK_OnKeyInput = OnKeyInput;
        }

        private void OnTextInputStart(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (m_bLocalEditStarted == false)
            {
                // IME compositions arrive with AutoComplete Off. On the first one, or on any input
                // when AlwaysLocalEdit is set, the box enters local editing before the text is
                // inserted.
                if (m_bAlwaysLocalEdit || e.TextComposition.AutoComplete == System.Windows.Input.TextCompositionAutoComplete.Off)
                {
                    LocalEdit_START();
                }
            }
        }

        protected override void OnTextInput(System.Windows.Input.TextCompositionEventArgs e)
        {
            // base inserts the text into the box first.
            base.OnTextInput(e);

            string strText = e.TextComposition.Text;
            // Text stays in the box while editing locally, when it comes from an IME
            // (FrameworkTextComposition), or when it is a high surrogate waiting for its pair; any
            // other text sends the box contents to the host right away.
            if (m_bAlwaysLocalEdit ||
                e.TextComposition is System.Windows.Documents.FrameworkTextComposition ||
                string.IsNullOrEmpty(strText) ||
                IsSurrogateLeadChar(strText[0]))
            {
                // A composition that commits nothing leaves the box empty, so local editing ends
                // here.
                if (string.IsNullOrEmpty(Text))
                {
                    LocalEdit_END();
                }
                return;
            }
            FlushText();
        }

        protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            // Clearing Text, whether through FlushText or Escape, arrives here and ends local
            // editing.
            if (string.IsNullOrEmpty(Text))
            {
                LocalEdit_END();
            }
        }

        private static bool IsSurrogateLeadChar(char chCheck)
        {
            // High (lead) surrogate range U+D800 to U+DBFF.
            return (chCheck >= 0xD800 && chCheck <= 0xDBFF);
        }

        /// <summary>
        /// Sends the whole box content as one string, then clears it; the clearing raises
        /// OnTextChanged, which ends local editing.
        /// </summary>
        private void FlushText()
        {
	        string strText = Text;
	        if(string.IsNullOrEmpty(strText) == false)
	        {
		        m_CALLBACK_OnTextInput.Invoke(strText);
		        Text = string.Empty;
	        }
        }

        private void LocalEdit_START()
        {
	        // Makes the box visible and lifts it above its siblings (ZIndex 100), and hides the
	        // separate caret layer while the user edits.
	        Opacity = 1.0;
            System.Windows.Controls.Panel.SetZIndex(this, 100);
	        m_bLocalEditStarted = true;
            m_TerminalCaretLayer?.Show(false);
        }

        private void LocalEdit_END()
        {
            // Does nothing if local editing never started. Otherwise the box becomes transparent
            // again at ZIndex 0, its own caret is hidden by a transparent brush, and the caret
            // layer reappears.
            if (m_bLocalEditStarted)
            {
                Opacity = 0.0;
                System.Windows.Controls.Panel.SetZIndex(this, 0);
                m_bLocalEditStarted = false;
                CaretBrush = Brushes.Transparent;
                m_TerminalCaretLayer?.Show(true);
            }
        }

        /// <summary>
        /// Applies only while the box holds text. Returns true when the TextBox should handle the
        /// key itself, so the key is not forwarded; false lets OnPreviewKeyDown decide whether to
        /// forward it.
        /// </summary>
        private bool LocalEdit_OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (string.IsNullOrEmpty(Text) == false)
            {
                switch (e.Key)
                {
                    // These keys never edit text, so they pass on toward the host.
                    case System.Windows.Input.Key.Select:
                    case System.Windows.Input.Key.Print:
                    case System.Windows.Input.Key.Execute:
                    case System.Windows.Input.Key.PrintScreen:
                        return false;

                    // The remaining keys in this group are swallowed so the TextBox neither moves
                    // between lines nor scrolls.
                    case System.Windows.Input.Key.PageUp: 	//Ignore scroll
                    case System.Windows.Input.Key.PageDown: //Ignore scroll
                    case System.Windows.Input.Key.Up:
                    case System.Windows.Input.Key.Down:
                        e.Handled = true;
                        return true;

                    case System.Windows.Input.Key.Back:
                    case System.Windows.Input.Key.End:
                    case System.Windows.Input.Key.Home:
                    case System.Windows.Input.Key.Left:
                    case System.Windows.Input.Key.Right:
                    case System.Windows.Input.Key.Insert:
                    case System.Windows.Input.Key.Delete:
                        // Editing keys make the caret visible in the input colour while the
                        // TextBox applies them.
                        CaretBrush = InputReadyBrush;
                        return true;
                }
            }

            return false;
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Only keys the IME did not consume are interpreted here; keys the IME processes go
            // straight to base.
            if (e.ImeProcessedKey == System.Windows.Input.Key.None)
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Enter:
                        e.Handled = true;
                        // Enter always commits pending text; the Enter key itself reaches the host
                        // only without modifiers, so Shift+Enter commits but sends no key.
                        FlushText();
                        if (e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
                        {
                            m_CALLBACK_OnKeyInput.Invoke(e.Key, e.KeyboardDevice.Modifiers);
                        }
                        break;

                    case System.Windows.Input.Key.Escape:
                        e.Handled = true;
                        // Escape first clears unfinished local text and returns without base
                        // because the event is already handled; only an empty box passes Escape to
                        // the host.
                        if (string.IsNullOrEmpty(Text))
                        {
                            m_CALLBACK_OnKeyInput.Invoke(e.Key, e.KeyboardDevice.Modifiers);
                        }
                        else
                        {
                            Text = string.Empty;
                            return;
                        }
                        break;

                    case System.Windows.Input.Key.Space:
                        // In normal mode, or with an empty box, a space typed at the end of the
                        // text is sent to the host as text. Otherwise it falls through and the
                        // TextBox inserts it into the local text.
                        if ((!m_bAlwaysLocalEdit || string.IsNullOrEmpty(Text)) &&
                            CaretIndex >= Text.Length)
                        {
                            e.Handled = true;
                            FlushText();
                            m_CALLBACK_OnTextInput.Invoke(" ");
                        }
                        break;

                    case System.Windows.Input.Key.System: //Alt key combination
                        // Alt+Enter is left unhandled and skips base so that other handlers can
                        // react; for other Alt combinations e.Key is System and SystemKey holds
                        // the real key.
                        if (e.SystemKey == System.Windows.Input.Key.Enter &&
                            e.KeyboardDevice.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))
                        {
                            return;
                        }
                        if (m_CALLBACK_OnKeyInput.Invoke(e.SystemKey, e.KeyboardDevice.Modifiers))
                        {
                            e.Handled = true;
                        }
                        break;

                    default:
	                    // Keys the local edit does not claim go to the host only outside local
	                    // editing; during editing they stay with the TextBox.
	                    if (LocalEdit_OnKeyDown(e) == false)
	                    {
		                    if(m_bLocalEditStarted == false)
		                    {
			                    if(m_CALLBACK_OnKeyInput.Invoke(e.Key, e.KeyboardDevice.Modifiers))
			                    {
				                    e.Handled = true;
			                    }
		                    }
	                    }
                        break;
                }
            }
            base.OnPreviewKeyDown(e);
        }

        private void OnPreviewExecutedCommand(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Insert toggling is always suppressed, so the box stays in insert mode.
            if (e.Command == System.Windows.Documents.EditingCommands.ToggleInsert)
            {
                e.Handled = true;
            }
            else if (e.Command == System.Windows.Input.ApplicationCommands.Paste)
            {
                // Paste runs in the TextBox only during local editing; at any other time it is
                // marked handled and does nothing.
                if (m_bLocalEditStarted)
                {
                    return;
                }
                e.Handled = true;
            }
        }
    }
}
