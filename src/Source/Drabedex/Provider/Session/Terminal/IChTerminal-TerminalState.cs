/*
 * Implements save and restore of cursor state with one slot per screen buffer. TerminalState_SAVE
 * fills the slot for whichever buffer is current, and TerminalState_RESTORE removes that slot and
 * applies it, so a restore without a matching save does nothing. Reset drops both slots through
 * ResetSavedTerminalStates.
 */
using ValvoVia.Terminal.Controls;
using System;
using System.Windows.Media;

namespace ValvoVia.Terminal
{
    public partial class IChTerminal
    {
        /// <summary>
        /// Snapshot of caret position, text attributes and colors, charset slots and selection, and
        /// the full feature flags.
        /// </summary>
        private class IChTerminalState
        {
            public IntegerPoint Cursor { get; set; }
            public EnumTextAttribute TextAttribute { get; set; }
            public Color ForegroundColor { get; set; }
            public Color BackgroundColor { get; set; }
            public EnumCharSet[] CharSet_AVAIL { get; set; }
            public EnumCharSet CharSet_SELECTED { get; set; }
            public EnumTerminalFeature TerminalFeatureFlags { get; set; }
        }

        private void ResetSavedTerminalStates()
        {
            m_TerminalState_MAIN = m_TerminalState_ALT = null;
        }

        /// <summary>
        /// Returns the slot for the current buffer, creating it on first use; a later save reuses
        /// and overwrites it.
        /// </summary>
        private IChTerminalState TerminalState_ENSURE()
        {
            if (m_SCREEN.IsAlternateScreenBuffer)
            {
                return (m_TerminalState_ALT == null) ? m_TerminalState_ALT = new IChTerminalState() : m_TerminalState_ALT;
            }
            else
            {
                return (m_TerminalState_MAIN == null) ? m_TerminalState_MAIN = new IChTerminalState() : m_TerminalState_MAIN;
            }
        }

        /// <summary>
        /// Removes and returns the current buffer's slot, so each saved state can be restored only
        /// once.
        /// </summary>
        private IChTerminalState TerminalState_POP()
        {
            IChTerminalState State;

            if (m_SCREEN.IsAlternateScreenBuffer)
            {
                State = m_TerminalState_ALT;
                m_TerminalState_ALT = null;
            }
            else
            {
                State = m_TerminalState_MAIN;
                m_TerminalState_MAIN = null;
            }

            return State;
        }

        private void TerminalState_SAVE()
        {
            IChTerminalState State = TerminalState_ENSURE();

            State.Cursor = m_SCREEN.GridCursor;
            State.TextAttribute = m_SCREEN.GetCurrentTextAttributes(out Color clText, out Color clBack);
            State.ForegroundColor = clText;
            State.BackgroundColor = clBack;

            // The charset array is copied into the snapshot's own array, so later designations do
            // not alter the saved state.
            if (State.CharSet_AVAIL == null) State.CharSet_AVAIL = new EnumCharSet[m_enCharSet_AVAIL.Length];
            Array.Copy(m_enCharSet_AVAIL, State.CharSet_AVAIL, m_enCharSet_AVAIL.Length);
            State.CharSet_SELECTED = m_enCharSet_SELECTED;

            State.TerminalFeatureFlags = m_enTerminalFeatureFlags;
        }

        private void TerminalState_RESTORE()
        {
            IChTerminalState State = TerminalState_POP();
            if (State == null) return;

            // The saved GridCursor is absolute, so the origin adjustment is turned off.
            MoveCursor(State.Cursor.X, State.Cursor.Y, false);
            if (State.CharSet_AVAIL != null)
                Array.Copy(State.CharSet_AVAIL, m_enCharSet_AVAIL, m_enCharSet_AVAIL.Length);
            m_enCharSet_SELECTED = State.CharSet_SELECTED;
            m_SCREEN.SetCurrentTextAttributes(State.TextAttribute, State.ForegroundColor, State.BackgroundColor);
            // Of the saved flags, only LineWrap and RelCaretOrigin are applied, through the bClear
            // argument: a flag absent from the snapshot is cleared. All other current flags stay
            // as they are.
            TerminalFeatures_SET(EnumTerminalFeature.LineWrap, (State.TerminalFeatureFlags & EnumTerminalFeature.LineWrap) == 0);
            TerminalFeatures_SET(EnumTerminalFeature.RelCaretOrigin, (State.TerminalFeatureFlags & EnumTerminalFeature.RelCaretOrigin) == 0);
        }
    }
}
