// Stand-in for Telerik UI for WPF: RadWindow and WindowBase. RadWindow is a real WPF Window (the program
// passes its windows where a System.Windows.Window is required) whose own template draws the header (with
// its HeaderTemplate), the minimize/maximize/close buttons and the content. WindowBase is the base of
// windows hosted as the content of a WPF Window (the docking's tool windows).
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace Telerik.Windows.Controls
{
	public class WindowPreviewClosedEventArgs : EventArgs
	{
		public bool? Cancel { get; set; }
		public bool? DialogResult { get; set; }
	}

	/// <summary>Commands of a window's content: Close closes the RadWindow it is in.</summary>
	public static class WindowCommands
	{
		public static readonly RoutedUICommand Close = new RoutedUICommand("Close", nameof(Close), typeof(WindowCommands));
	}

	/// <summary>Marks elements in a window's header bar that take the mouse (instead of dragging the window).</summary>
	public static class WindowHost
	{
		public static readonly DependencyProperty HitTestableProperty = DependencyProperty.RegisterAttached("HitTestable", typeof(bool), typeof(WindowHost),
			new PropertyMetadata(false, (d, e) => WindowChrome.SetIsHitTestVisibleInChrome((IInputElement)d, (bool)e.NewValue)));

		public static bool GetHitTestable(DependencyObject obj) => (bool)obj.GetValue(HitTestableProperty);
		public static void SetHitTestable(DependencyObject obj, bool value) => obj.SetValue(HitTestableProperty, value);
	}

	/// <summary>Wires the chrome buttons of a window template and keeps the chrome's caption height.</summary>
	internal static class WindowChromeParts
	{
		public static WindowChrome Create(double dCaptionHeight) => new WindowChrome
		{
			CaptionHeight = dCaptionHeight,
			ResizeBorderThickness = new Thickness(4),
			GlassFrameThickness = new Thickness(0),
			UseAeroCaptionButtons = false,
		};

		public static void WireButtons(Func<string, DependencyObject> getTemplateChild, Func<Window> getWindow, Action close)
		{
			if (getTemplateChild("PART_MinimizeButton") is Button btnMin)
				btnMin.Click += (s, e) => { if (getWindow() is Window w) w.WindowState = WindowState.Minimized; };
			if (getTemplateChild("PART_MaximizeButton") is Button btnMax)
				btnMax.Click += (s, e) =>
				{
					if (getWindow() is Window w)
						w.WindowState = (w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
				};
			if (getTemplateChild("PART_CloseButton") is Button btnClose)
				btnClose.Click += (s, e) => close();
		}
	}

	/// <summary>A window with a header drawn by its template; closing asks <see cref="OnClosing()"/> and <see cref="PreviewClosed"/> first.</summary>
	[TemplatePart(Name = "PART_MinimizeButton", Type = typeof(Button))]
	[TemplatePart(Name = "PART_MaximizeButton", Type = typeof(Button))]
	[TemplatePart(Name = "PART_CloseButton", Type = typeof(Button))]
	public class RadWindow : Window
	{
		static RadWindow()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(RadWindow), new FrameworkPropertyMetadata(typeof(RadWindow)));
		}

		private bool? m_bDialogResult;

		public static readonly DependencyProperty HeaderProperty = HeaderedContentControl.HeaderProperty.AddOwner(typeof(RadWindow),
			new FrameworkPropertyMetadata(null, (d, e) => ((RadWindow)d).Title = e.NewValue as string ?? string.Empty));
		public static readonly DependencyProperty HeaderTemplateProperty = HeaderedContentControl.HeaderTemplateProperty.AddOwner(typeof(RadWindow));
		public static readonly DependencyProperty CaptionHeightProperty = DependencyProperty.Register(nameof(CaptionHeight), typeof(double), typeof(RadWindow),
			new PropertyMetadata(30d, (d, e) => WindowChrome.GetWindowChrome(d as Window)?.SetCurrentValue(WindowChrome.CaptionHeightProperty, (double)e.NewValue)));
		public static readonly DependencyProperty CanCloseProperty = DependencyProperty.Register(nameof(CanClose), typeof(bool), typeof(RadWindow), new PropertyMetadata(true));
		public static readonly DependencyProperty HideMinimizeButtonProperty = DependencyProperty.Register(nameof(HideMinimizeButton), typeof(bool), typeof(RadWindow));
		public static readonly DependencyProperty HideMaximizeButtonProperty = DependencyProperty.Register(nameof(HideMaximizeButton), typeof(bool), typeof(RadWindow));

		public RadWindow()
		{
			WindowStyle = WindowStyle.None;
			WindowChrome.SetWindowChrome(this, WindowChromeParts.Create(CaptionHeight));
			CommandBindings.Add(new CommandBinding(WindowCommands.Close, (sender, e) => Close()));
		}

		public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
		public DataTemplate HeaderTemplate { get => (DataTemplate)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
		public double CaptionHeight { get => (double)GetValue(CaptionHeightProperty); set => SetValue(CaptionHeightProperty, value); }
		public bool CanClose { get => (bool)GetValue(CanCloseProperty); set => SetValue(CanCloseProperty, value); }
		public bool HideMinimizeButton { get => (bool)GetValue(HideMinimizeButtonProperty); set => SetValue(HideMinimizeButtonProperty, value); }
		public bool HideMaximizeButton { get => (bool)GetValue(HideMaximizeButtonProperty); set => SetValue(HideMaximizeButtonProperty, value); }
		public bool IsActiveWindow => IsActive;

		/// <summary>The dialog result; when the window is shown as a dialog, setting it also closes the window.</summary>
		public new bool? DialogResult
		{
			get => m_bDialogResult;
			set
			{
				m_bDialogResult = value;
				try { base.DialogResult = value; }
				catch (InvalidOperationException) { /* not shown as a dialog: kept only */ }
			}
		}

		public event EventHandler<WindowPreviewClosedEventArgs> PreviewClosed;

		/// <summary>The window's bounds when it is neither maximized nor minimized.</summary>
		public Rect GetNormalSizeAndPosition()
			=> (WindowState == WindowState.Normal) ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			WindowChromeParts.WireButtons(GetTemplateChild, () => this, Close);
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			if (!e.Cancel && !OnClosing())
				e.Cancel = true;
		}

		/// <summary>Called before the window closes; return false to keep it open.</summary>
		protected virtual bool OnClosing()
		{
			var args = new WindowPreviewClosedEventArgs { DialogResult = DialogResult };
			PreviewClosed?.Invoke(this, args);
			return args.Cancel != true;
		}

		protected override void OnClosed(EventArgs e)
		{
			OnClosed();
			base.OnClosed(e);
		}

		/// <summary>Called once the window has closed.</summary>
		protected virtual void OnClosed() { }
	}

	/// <summary>A window control hosted as the content of a WPF Window that it creates (the docking's tool windows).</summary>
	[TemplatePart(Name = "PART_CloseButton", Type = typeof(Button))]
	public class WindowBase : HeaderedContentControl
	{
		static WindowBase()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(WindowBase), new FrameworkPropertyMetadata(typeof(WindowBase)));
		}

		protected Window m_HostWindow;
		private ContentControl m_Owner;

		// The same properties as Window's, so that an animation of WindowBase.TopProperty also moves a Window.
		public static readonly DependencyProperty LeftProperty = Window.LeftProperty.AddOwner(typeof(WindowBase),
			new FrameworkPropertyMetadata(double.NaN, (d, e) => ((WindowBase)d).m_HostWindow?.SetCurrentValue(Window.LeftProperty, e.NewValue)));
		public static readonly DependencyProperty TopProperty = Window.TopProperty.AddOwner(typeof(WindowBase),
			new FrameworkPropertyMetadata(double.NaN, (d, e) => ((WindowBase)d).m_HostWindow?.SetCurrentValue(Window.TopProperty, e.NewValue)));

		public double Left { get => (double)GetValue(LeftProperty); set => SetValue(LeftProperty, value); }
		public double Top { get => (double)GetValue(TopProperty); set => SetValue(TopProperty, value); }
		public bool IsModal { get; protected set; }
		public bool IsActiveWindow => m_HostWindow?.IsActive == true;

		/// <summary>The control whose window owns the host window.</summary>
		public ContentControl Owner
		{
			get => m_Owner;
			set
			{
				m_Owner = value;
				if (m_HostWindow != null)
					m_HostWindow.Owner = (value == null ? null : (value as Window ?? Window.GetWindow(value)));
			}
		}

		public event EventHandler Activated;
		public event EventHandler Deactivated;

		protected virtual void OnActivated(EventArgs e) => Activated?.Invoke(this, e);
		protected virtual void OnDeactivated(EventArgs e) => Deactivated?.Invoke(this, e);

		/// <summary>Creates (once) the WPF window of the given size that hosts this control.</summary>
		protected Window EnsureHostWindow(Size size)
		{
			if (m_HostWindow != null)
				return m_HostWindow;
			Window win = m_HostWindow = new Window { WindowStyle = WindowStyle.None, Content = this, Width = size.Width, Height = size.Height, Title = Header as string ?? string.Empty };
			WindowChrome.SetWindowChrome(win, WindowChromeParts.Create(30));
			Owner = m_Owner;
			if (double.IsNaN(Left) || double.IsNaN(Top))
				win.WindowStartupLocation = (win.Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner);
			else
				(win.Left, win.Top) = (Left, Top);
			win.Activated += (s, e) => OnActivated(e);
			win.Deactivated += (s, e) => OnDeactivated(e);
			win.LocationChanged += (s, e) => (Left, Top) = (win.Left, win.Top);
			win.Closed += (s, e) => (win.Content, m_HostWindow) = (null, null);
			return win;
		}

		protected override void OnHeaderChanged(object oldHeader, object newHeader)
		{
			base.OnHeaderChanged(oldHeader, newHeader);
			if (m_HostWindow != null)
				m_HostWindow.Title = newHeader as string ?? string.Empty;
		}

		public virtual void Close() => m_HostWindow?.Close();

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// The close button closes the host window as the user would (a tool window then hides its panes).
			WindowChromeParts.WireButtons(GetTemplateChild, () => m_HostWindow, () => m_HostWindow?.Close());
		}
	}
}
