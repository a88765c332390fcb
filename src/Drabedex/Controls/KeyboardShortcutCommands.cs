/*
 * Holds routed commands that each carry their own key gesture: CTRL+N, F2, CTRL+C, DELETE and F5.
 * Any element that adds a command binding for one of them gets the shortcut.
 */
using System.Windows.Input;

namespace Drabedex.Controls
{
    // The panes' list shortcuts; each command's name is the EnumCommonCommand it stands for.
    public static class KeyboardShortcutCommands
    {
        /// <summary>
        /// nameof keeps the command name equal to the enum member's name if that member is renamed.
        /// </summary>
        public static readonly RoutedCommand New = new(nameof(EnumCommonCommand.New), typeof(KeyboardShortcutCommands), [new KeyGesture(Key.N, ModifierKeys.Control)]);
        public static readonly RoutedCommand Rename = new(nameof(EnumCommonCommand.Rename), typeof(KeyboardShortcutCommands), [new KeyGesture(Key.F2)]);
        public static readonly RoutedCommand Copy = new(nameof(EnumCommonCommand.Copy), typeof(KeyboardShortcutCommands), [new KeyGesture(Key.C, ModifierKeys.Control)]);
        public static readonly RoutedCommand Delete = new(nameof(EnumCommonCommand.Delete), typeof(KeyboardShortcutCommands), [new KeyGesture(Key.Delete)]);
        public static readonly RoutedCommand Refresh = new(nameof(EnumCommonCommand.Refresh), typeof(KeyboardShortcutCommands), [new KeyGesture(Key.F5)]);
    }
}
