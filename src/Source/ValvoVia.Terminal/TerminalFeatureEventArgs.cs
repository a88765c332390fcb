/*
 * Event data holding two EnumTerminalFeature values, ChangedFeatures and TerminalFeatures, both
 * set in the constructor and read-only afterwards.
 */
using System;

namespace ValvoVia.Terminal
{
    public class TerminalFeatureEventArgs : EventArgs
    {
        public EnumTerminalFeature ChangedFeatures { get; }
        public EnumTerminalFeature TerminalFeatures { get; }

        public TerminalFeatureEventArgs(EnumTerminalFeature enChangedFeatures, EnumTerminalFeature enTerminalFeatures)
        {
            ChangedFeatures = enChangedFeatures;
            TerminalFeatures = enTerminalFeatures;
        }
    }
}
