namespace Drabedex.DockPanes
{
    // Command parameters of the address book's tool bar and context menus.
    public enum EnumAddressBookCommand
    {
        New,
        NewFolder,
        Edit,
        Rename,
        Clone,
        Delete,
        Refresh,
        Connect,
        Connect_SSH,
        Connect_TELNET,
        Connect_TcpDirect,
        ToggleNotes,
        SaveNotes,
        AutoSaveNotes
    }
}
