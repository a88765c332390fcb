/*
 * Wraps System.Xml file access for settings files: whole-document load and save through XDocument,
 * path-style lookup of nested elements, and a forward-only XmlReader walk. The walk reports each
 * element beneath a named root by its slash-joined path. A callback may consume an element's
 * content itself. The walk detects this by comparing the reader's node type and line position
 * before and after the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ValvoVia
{
	public static class XmlHelper
	{
		// Called for each element under the root with its path ("A/B/C", the root not included);
		// return false to stop reading.
		public delegate bool XmlReadElementCallback<T>(string strCurrentElementPath, XmlReader XmlSource, T objReadArgs);

		public static XDocument LoadXmlFromFile(string strAbsFilePath, bool bNewDocumentIfFailed = false)
		{
			try
			{
				return XDocument.Load(strAbsFilePath);
			}
			catch
			{
				// With bNewDocumentIfFailed, a missing or malformed file gives an empty document
				// whose Root is null. Otherwise the original exception propagates.
				if (bNewDocumentIfFailed)
					return new XDocument();
				throw;
			}
		}

		public static void SaveXmlToFile(XDocument XmlDoc, string strAbsFilePath)
		{
			// UTF8Encoding(false) writes no byte-order mark, and Indent puts each element on its
			// own line.
			XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
			using (XmlWriter writer = XmlWriter.Create(strAbsFilePath, settings))
			{
				XmlDoc.Save(writer);
			}
		}

		// The element at the end of the path of child names, created on the way when bCreateIfNotExists.
		public static XElement GetXmlNode(this XContainer XmlParent, bool bCreateIfNotExists, params string[] ARR_strNodeNames)
		{
			XContainer xCurrent = XmlParent;
			foreach (string strName in ARR_strNodeNames)
			{
				// Reached only when an earlier name was missing and not created, so the remaining
				// names are skipped.
				if (xCurrent == null)
					return null;

				XElement xChild = xCurrent.Element(strName);
				if (xChild == null && bCreateIfNotExists)
				{
					xChild = new XElement(strName);
					xCurrent.Add(xChild);
				}
				xCurrent = xChild;
			}

			// With no names this returns XmlParent itself, or null when XmlParent is an XDocument
			// rather than an XElement.
			return xCurrent as XElement;
		}

		public static void ReadXmlFromFile(string strAbsFilePath, string strRootNodeName, XmlReadElementCallback<object> OnReadElement, object objReadArgs = null)
		{
			XmlReaderSettings settings = new XmlReaderSettings() { IgnoreComments = true, IgnoreWhitespace = true, IgnoreProcessingInstructions = true };
			using (XmlReader reader = XmlReader.Create(strAbsFilePath, settings))
			{
				// A root with another name, or an empty root such as <Root/>, reports nothing.
				if (reader.MoveToContent() != XmlNodeType.Element || reader.Name != strRootNodeName || reader.IsEmptyElement)
					return;

				IXmlLineInfo lineInfo = reader as IXmlLineInfo;
				List<string> LIST_strPath = new List<string>();
				int iRootDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == iRootDepth))
				{
					if (reader.NodeType != XmlNodeType.Element)
					{
						reader.Read();
						continue;
					}

					// iLevel is the depth below the root, counting from zero. Going from path [A,
					// B, C] to D, a sibling of B, gives iLevel 1: the list is cut to [A] and
					// becomes "A/D".
					int iLevel = reader.Depth - iRootDepth - 1;
					LIST_strPath.RemoveRange(iLevel, LIST_strPath.Count - iLevel);
					LIST_strPath.Add(reader.Name);

					// The position identifies the element before the callback runs, because the
					// node type alone would match again if the callback moved on to another
					// element.
					int iLine = lineInfo?.LineNumber ?? 0, iPos = lineInfo?.LinePosition ?? 0;
					XmlNodeType enNodeType = reader.NodeType;
					if (OnReadElement(string.Join("/", LIST_strPath), reader, objReadArgs) == false)
						return;

					// The callback may have read the element's content itself.
					if (reader.NodeType == enNodeType && (lineInfo == null || (lineInfo.LineNumber == iLine && lineInfo.LinePosition == iPos)))
						reader.Read();
				}
			}
		}
	}
}
