/*
 * Moves list items to and from XML with a count cap: reading adds one element's text per call,
 * writing appends one child element per item, and caller-supplied conversions handle non-string
 * items.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace Drabedex
{
    /// <summary>
    /// Collections of XML helper for saving/loading list items
    /// </summary>
    internal static class AppXmlHelper
    {
        /// <summary>
        /// Fills an empty list with the default item first, then puts the required item at the
        /// front if it is absent; e.g. an empty list with default "B" and required "A" ends as A,
        /// B.
        /// </summary>
        public static void EnsureStringListItem(IList<string> TargetList, string? strMustItem, string? strDefaultItem = null)
        {
            if (!string.IsNullOrEmpty(strDefaultItem) && TargetList.Count <= 0)
                TargetList.Add(strDefaultItem);
            if (!string.IsNullOrEmpty(strMustItem) && TargetList.IndexOf(strMustItem) < 0)
                TargetList.Insert(0, strMustItem);
        }

        public static void AddXElementContentAsItem<T>(IList<T> AddToList, XmlReader XmlSource, int iMaxCount, Func<string, T?> CreateItemFunc)
        {
            if (AddToList.Count < iMaxCount)
            {
                // The element is read only when there is room, so a full list leaves the reader
                // where it was.
                T? newItem = CreateItemFunc.Invoke(XmlSource.ReadElementContentAsString());
                if (newItem != null)
                    AddToList.Add(newItem);
            }
        }

        public static void AddXElementContentAsItem(IList<string> AddToList, XmlReader XmlSource, int iMaxCount)
        {
            AddXElementContentAsItem<string>(AddToList, XmlSource, iMaxCount,
                strNewItem => !string.IsNullOrEmpty(strNewItem) ? strNewItem : null);
        }

        public static void AddItemsAsXElementContent<T>(XElement AddToXElement, string strXmlNodeName, IList<T> SourceItemList, int iMaxCount, Func<T, string> GetAsXmlValueFunc)
        {
            // Writes Math.Min(count, max) items, so a max of 0 or less writes nothing.
            for (int iIndex = 0, iCount = Math.Min(SourceItemList.Count, iMaxCount); iIndex < iCount; iIndex++)
            {
                AddToXElement.Add(
                    new XElement(strXmlNodeName) { Value = GetAsXmlValueFunc.Invoke(SourceItemList[iIndex]) }
                );
            }
        }

        public static void AddItemsAsXElementContent(XElement AddToXElement, string strXmlNodeName, IList<string> SourceItemList, int iMaxCount)
        {
            AddItemsAsXElementContent<string>(AddToXElement, strXmlNodeName, SourceItemList, iMaxCount,
                strItem => strItem);
        }
    }
}
