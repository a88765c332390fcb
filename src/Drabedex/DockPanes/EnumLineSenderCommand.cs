namespace Drabedex.DockPanes
{
    // Command parameters of the line sender's tool bar and keys.
    public enum EnumLineSenderCommand
    {
        FileNew,
        FileOpen,
        FileSave,
        HideLineSender,
        InsertLineBreak,
        SendCurrentLine,
        SendAllLines,
        PreviousTerminal,
        NextTerminal
    }
}
