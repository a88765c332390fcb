/*
 * Declares the character set identifiers and the shared parameter list used by ParseAsNumberList.
 */
using ValvoVia.Sockets;
using ValvoVia.Terminal.Session;
using ValvoVia.Text;
using System.Collections.Generic;

namespace ValvoVia.Terminal
{
    public partial class IChTerminal
    {
        #region Terminal Operating Parameters

        protected enum EnumCharSet
        {
            SystemDefault,
            ASCII,
            VT100_UK,
            VT100_SpecialGraphicChar,
            VT100_AltROM_Standard,
            VT100_AltROM_SpecialGraphicChar,
            VT52_SpecialGraphicChar,
        }
        #endregion

        #region Protected Attributes

        /// <summary>
        /// Reused by every ParseAsNumberList call, which clears it first, so a returned list is
        /// valid only until the next parse.
        /// </summary>
        protected List<int> m_LIST_iCmdParams = new List<int>();
        #endregion
    }
}
