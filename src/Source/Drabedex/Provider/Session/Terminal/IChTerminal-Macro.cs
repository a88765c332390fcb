/*
 * Keeps at most one macro: SetMacro aborts the previous one first, StartMacro runs the stored
 * macro unless it is already running and ends it when Run returns false, and EndMacro clears the
 * field before aborting.
 */
using ValvoVia.Terminal.Session;

namespace ValvoVia.Terminal
{
    public partial class IChTerminal
    {
        private IChMacro m_MACRO;

        public void SetMacro(IChMacro NewMacro, bool bStart = false)
        {
            m_MACRO?.Abort();
            m_MACRO = NewMacro;
            if (bStart) StartMacro();
        }

        public void StartMacro()
        {
            IChMacro CurMacro = m_MACRO;
            if (CurMacro == null || CurMacro.IsRunning()) return;
            if (!CurMacro.Run()) EndMacro();
        }

        public bool IsMacroRunning()
        {
            return m_MACRO?.IsRunning() ?? false;
        }

        public void EndMacro()
        {
            IChMacro CurMacro = m_MACRO;
            m_MACRO = null;
            CurMacro?.Abort();
        }
    }
}
