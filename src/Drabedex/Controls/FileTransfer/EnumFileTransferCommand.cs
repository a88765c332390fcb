namespace Drabedex.Controls.FileTransfer
{
    // Command parameters of the SFTP transfer panes.
    public enum EnumFileTransferCommand
    {
        Add,
        Remove,
        SelectLocalFolder,
        SelectRemoteFolder,
        OpenContainingFolder,
        ClosePane
    }
}
