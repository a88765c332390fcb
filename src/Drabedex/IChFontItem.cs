/*
 * Builds a list of installed font names, each flagged as monospace or not, by taking names from a
 * Win32Helper callback and inserting each at its binary-search position, so the list stays sorted
 * by name and duplicate names are kept once.
 */
using System.Collections.Generic;

namespace Drabedex
{
    /// <summary>
    /// Summary description for IChFontItem.
    /// </summary>
    public class IChFontItem
    {
        // EXPOSED PROPERTIES

        public string Name { get; }
        public bool IsFixedWidth { get; }

        // STATIC MEMBER METHODS

        public static void GetSystemFonts(IList<IChFontItem> DestList)
        {
            // The list is rebuilt from empty on every call.
            DestList.Clear();
            ValvoVia.Win32Helper.GetFontNames
            (
                (string strFontName, bool bMonospace) =>
                {
                    // A negative result is the bitwise complement of the insertion point, e.g. -3
                    // means insert at index 2; a non-negative result means the name is already
                    // listed and it is skipped.
                    int nInsertAtIndex = ValvoVia.SortHelper.BinarySearch<IChFontItem, string>(DestList, strFontName, CompareFontName, 0, -1);
                    if (nInsertAtIndex < 0)
                        DestList.Insert(~nInsertAtIndex, new IChFontItem(strFontName, bMonospace));
                    return true;
                }
            );
        }

        // premitive constructor
        public IChFontItem(string strName, bool bIsFixedWidth)
        {
            Name = strName;
            IsFixedWidth = bIsFixedWidth;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Uses a culture-sensitive comparison; the binary search depends on every insert using
        /// this same ordering.
        /// </summary>
        static int CompareFontName(IChFontItem TargetItem, string strFontName)
        {
            return string.Compare(TargetItem.Name, strFontName);
        }
    }
}
