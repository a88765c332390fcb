using System.Windows;

namespace ValvoVia.Terminal.Session
{
    /// <summary>
    /// Arguments used to obtain user interface information such as the owner window.
    /// </summary>
    public class IChUserInterfaceArgs
    {
        public Window UIOwnerWindow
        {
            get;
            set;
        }

        public static Window GetOwnerWindow(UserInputAsyncCallback UserInputAsyncFunc)
        {
            IChUserInterfaceArgs UIArgs = new IChUserInterfaceArgs();
            UserInputAsyncFunc?.Invoke(UIArgs).Wait();
            return UIArgs.UIOwnerWindow ?? Application.Current.Dispatcher.Invoke(() => { return Application.Current.MainWindow; });
        }
    }
}
