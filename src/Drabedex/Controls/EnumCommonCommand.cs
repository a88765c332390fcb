namespace Drabedex.Controls
{
    // Command parameters of the panes' tool bars, menus and list commands.
    public enum EnumCommonCommand
    {
        New,
        NewFolder,
        Open,
        Edit,
        Rename,
        Clone,
        Copy,
        Delete,
        Add,
        Change,
        Comment,
        Connect,
        Discard,
        FileExplorer,
        Import,
        Mute,
        Notes,
        Passphrase,
        Refresh,
        ResetToDefault,
        Save,
        Settings
    }
}
