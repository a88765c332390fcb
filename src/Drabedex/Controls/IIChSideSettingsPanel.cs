namespace Drabedex.Controls
{
    // A settings panel shown at the side of a pane (IChSideSettingsPanelManager): it asks to be closed and saves its settings.
    public interface IIChSideSettingsPanel
    {
        event EventHandler CloseRequested;

        void SaveSettings(bool bOnlyIfModified);
    }
}
