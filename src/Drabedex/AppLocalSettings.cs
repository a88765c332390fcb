using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using ValvoVia;

namespace Drabedex
{
    // This computer's last window sizes and list column widths of the SFTP panes, kept in LocalSettings.xml under the
    // user's local application data (not in the home folder, which may be shared).
    internal static class AppLocalSettings
    {
        private const string _CONST_strXml_Root = "LocalSettings";
        private const string _CONST_strXml_Item = "Item";

        private static string FILEPATH_LocalSettings => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppBrandingInfo.TerminalAppName, "LocalSettings.xml");

        private static double[] ReadValues(string strName)
        {
            try
            {
                XElement XmlItem = XmlHelper.LoadXmlFromFile(FILEPATH_LocalSettings, true).Root?.Elements(_CONST_strXml_Item)
                    .FirstOrDefault(x => (string)x.Attribute("Name") == strName);
                return ((string)XmlItem?.Attribute("Value") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(str => double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0).ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<double>();
            }
        }

        private static void WriteValues(string strName, double[] ARR_dValues)
        {
            try
            {
                XDocument XmlDoc = File.Exists(FILEPATH_LocalSettings) ? XmlHelper.LoadXmlFromFile(FILEPATH_LocalSettings, true) : new XDocument();
                if (XmlDoc.Root == null)
                    XmlDoc.Add(new XElement(_CONST_strXml_Root));
                XmlDoc.Root.Elements(_CONST_strXml_Item).Where(x => (string)x.Attribute("Name") == strName).Remove();
                XmlDoc.Root.Add(new XElement(_CONST_strXml_Item, new XAttribute("Name", strName),
                    new XAttribute("Value", string.Join(",", ARR_dValues.Select(d => d.ToString(CultureInfo.InvariantCulture))))));

                Directory.CreateDirectory(Path.GetDirectoryName(FILEPATH_LocalSettings));
                XmlHelper.SaveXmlToFile(XmlDoc, FILEPATH_LocalSettings);
            }
            catch (Exception)
            {
                // losing a column width is not worth an error message
            }
        }

        private static void InitColumnWidths(string strName, ref double[] ARR_dColumnWidths)
        {
            if (ARR_dColumnWidths == null || ARR_dColumnWidths.Length == 0)
                ARR_dColumnWidths = ReadValues(strName);
        }

        public static void InitLastState_DownloadPane(bool bMainList, ref double[] ARR_dColumnWidths)
            => InitColumnWidths(bMainList ? "DownloadPane.Main" : "DownloadPane.Status", ref ARR_dColumnWidths);

        public static void SaveLastState_DownloadPane(bool bMainList, double[] ARR_dColumnWidths)
            => WriteValues(bMainList ? "DownloadPane.Main" : "DownloadPane.Status", ARR_dColumnWidths);

        public static void InitLastState_UploadPane(bool bMainList, ref double[] ARR_dColumnWidths)
            => InitColumnWidths(bMainList ? "UploadPane.Main" : "UploadPane.Status", ref ARR_dColumnWidths);

        public static void SaveLastState_UploadPane(bool bMainList, double[] ARR_dColumnWidths)
            => WriteValues(bMainList ? "UploadPane.Main" : "UploadPane.Status", ARR_dColumnWidths);

        public static void LoadLastState_SelectRemoteFolderDlg(out double dWindowWidth, out double dWindowHeight, out double[] ARR_dColumnWidths)
        {
            double[] ARR_dSize = ReadValues("SelectRemoteFolderDlg.Size");
            dWindowWidth = ARR_dSize.Length > 0 ? ARR_dSize[0] : 0;
            dWindowHeight = ARR_dSize.Length > 1 ? ARR_dSize[1] : 0;
            ARR_dColumnWidths = ReadValues("SelectRemoteFolderDlg.Columns");
        }

        public static void SaveLastState_SelectRemoteFolderDlg(double dWindowWidth, double dWindowHeight, double[] ARR_dColumnWidths)
        {
            WriteValues("SelectRemoteFolderDlg.Size", [dWindowWidth, dWindowHeight]);
            WriteValues("SelectRemoteFolderDlg.Columns", ARR_dColumnWidths);
        }
    }
}
