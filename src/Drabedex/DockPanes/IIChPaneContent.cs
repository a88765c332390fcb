using System.Collections.Generic;

namespace Drabedex
{
    // The content of a dock pane that keeps its state in the saved layout and is told when its pane closes.
    public interface IIChPaneContent
    {
        void OnClosePane();

        void OnLayoutSaving(Dictionary<string, string> WritePropertiesTo);

        void OnLayoutLoaded(Dictionary<string, string> ReadPropertiesFrom);
    }
}
