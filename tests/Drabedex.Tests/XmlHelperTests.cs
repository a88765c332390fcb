/*
 * Builds a document through XmlHelper's path lookups, saves it, and checks that ReadXmlFromFile
 * reports each element under the named root by its slash-joined path. A file with another root
 * gets no callbacks, and loading a missing file without the create flag throws
 * FileNotFoundException.
 */
using System.Xml.Linq;
using ValvoVia;

namespace Drabedex.Tests;

public class XmlHelperTests
{
	[Fact]
	public void SavedDocument_IsReadBackElementByElementWithPaths()
	{
		string strFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
		try
		{
			XDocument xDoc = XmlHelper.LoadXmlFromFile(strFile, true);
			XmlHelper.GetXmlNode(xDoc, true, "Root", "Connection", "TCPIP").SetAttributeValue("Address", "host");
			XmlHelper.GetXmlNode(xDoc, true, "Root", "Connection").SetAttributeValue("Type", "TcpIp");
			XmlHelper.GetXmlNode(xDoc, true, "Root", "List").Add(new XElement("Item", "one"), new XElement("Item", "two"));
			XmlHelper.GetXmlNode(xDoc, true, "Root", "Misc");
			XmlHelper.SaveXmlToFile(xDoc, strFile);

			List<string> LIST_strSeen = new();
			XmlHelper.ReadXmlFromFile(strFile, "Root", (strPath, XmlSource, objArgs) =>
			{
				LIST_strSeen.Add(strPath switch
				{
					"Connection" => $"{strPath}:{XmlSource["Type"]}",
					"Connection/TCPIP" => $"{strPath}:{XmlSource["Address"]}",
					"List/Item" => $"{strPath}:{XmlSource.ReadElementContentAsString()}",
					_ => strPath
				});
				return strPath != "Misc";
			});

			// Root itself is never reported, and List comes before its items.
			Assert.Equal(new[] { "Connection:TcpIp", "Connection/TCPIP:host", "List", "List/Item:one", "List/Item:two", "Misc" }, LIST_strSeen);
		}
		finally
		{
			File.Delete(strFile);
		}
	}

	[Fact]
	public void OtherRootOrMissingFile()
	{
		string strFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
		Assert.Throws<FileNotFoundException>(() => XmlHelper.LoadXmlFromFile(strFile));
		try
		{
			File.WriteAllText(strFile, "<Other><A/></Other>");
			bool bCalled = false;
			// The assignment is the callback's bool result.
			XmlHelper.ReadXmlFromFile(strFile, "Root", (strPath, XmlSource, objArgs) => bCalled = true);
			Assert.False(bCalled);
		}
		finally
		{
			File.Delete(strFile);
		}
	}
}
