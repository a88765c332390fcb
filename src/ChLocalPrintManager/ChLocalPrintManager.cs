using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ValvoVia.Controls;
using ValvoVia.Text;

namespace ValvoVia.Terminal
{
    /// <summary>
    /// Prints what a local print job captured (IChLocalPrintFileSource): text and images through WPF printing
    /// (PrintDialog and a paginated FlowDocument with the job's font, size, margins and code page), other types
    /// through the system's print verb; the user may save the file instead. The file source is cleaned up afterwards.
    /// </summary>
    public static class ChLocalPrintManager
    {
        private const string _CONST_strTitle = "Local printing";
        private const double _CONST_dDipPerMillimeter = 96d / 25.4d;

        public static async void Print(IChLocalPrintFileSource FileSource, Grid LayoutRootGrid)
        {
            try
            {
                string strContentType = FileSource.GetFileContentType();
                MessageBoxResult enResult = await ChInlineMsgBox.ShowAsync(LayoutRootGrid, FileSource.GetFileInfoText("Print the received document?"), _CONST_strTitle,
                    MessageBoxImage.Question, MessageBoxButton.YesNoCancel, MsgBox => MsgBox.SetButtonText("Print...", "Save as...", null));

                if (enResult == MessageBoxResult.No)
                {
                    FileSource.SaveAs();
                }
                else if (enResult == MessageBoxResult.Yes)
                {
                    if (IChLocalPrintFileSource.IsContentType_HTML(strContentType) || !(IChLocalPrintFileSource.IsContentType_TEXT(strContentType) || IChLocalPrintFileSource.IsContentType_IMAGE(strContentType)))
                    {
                        Process PROCESS = Process.Start(new ProcessStartInfo(FileSource.AbsFilePath) { UseShellExecute = true, Verb = "print" });
                        if (PROCESS != null) { await PROCESS.WaitForExitAsync(); } // the printing program reads the file until it ends
                    }
                    else
                    {
                        PrintDialog dlg = new PrintDialog();
                        if (dlg.ShowDialog() == true)
                        {
                            FlowDocument Doc = CreateDocument(FileSource, strContentType, dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
                            dlg.PrintDocument(((IDocumentPaginatorSource)Doc).DocumentPaginator, SharedUtil.GetLastPathItem(FileSource.AbsFilePath));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ChInlineMsgBox.ShowAfloat_ERROR(LayoutRootGrid, ex, _CONST_strTitle);
            }
            finally
            {
                FileSource.Cleanup();
            }
        }

        private static FlowDocument CreateDocument(IChLocalPrintFileSource FileSource, string strContentType, double dPageWidth, double dPageHeight)
        {
            Thickness Margin = FileSource.PageMarginInMillimeters;
            FlowDocument Doc = new FlowDocument
            {
                PageWidth = dPageWidth,
                PageHeight = dPageHeight,
                ColumnWidth = dPageWidth, // one column per page
                PagePadding = new Thickness(Margin.Left * _CONST_dDipPerMillimeter, Margin.Top * _CONST_dDipPerMillimeter, Margin.Right * _CONST_dDipPerMillimeter, Margin.Bottom * _CONST_dDipPerMillimeter),
                FontFamily = new FontFamily(FileSource.FontName),
                FontSize = FileSource.FontSize
            };

            if (IChLocalPrintFileSource.IsContentType_IMAGE(strContentType))
            {
                BitmapImage Bitmap = new BitmapImage();
                Bitmap.BeginInit();
                Bitmap.CacheOption = BitmapCacheOption.OnLoad; // the file is removed on cleanup
                Bitmap.UriSource = new Uri(FileSource.AbsFilePath);
                Bitmap.EndInit();
                Doc.Blocks.Add(new BlockUIContainer(new Image
                {
                    Source = Bitmap,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    MaxWidth = Math.Max(1d, dPageWidth - Doc.PagePadding.Left - Doc.PagePadding.Right),
                    MaxHeight = Math.Max(1d, dPageHeight - Doc.PagePadding.Top - Doc.PagePadding.Bottom)
                }));
                return Doc;
            }

            // a form feed starts a new page
            string[] ARR_strPages = ReadText(FileSource.AbsFilePath, FileSource.CharCodePage).TrimEnd('\f').Split('\f');
            for (int iIndex = 0; iIndex < ARR_strPages.Length; iIndex++)
            {
                Doc.Blocks.Add(new Paragraph(new Run(ARR_strPages[iIndex])) { Margin = new Thickness(0), BreakPageBefore = iIndex > 0 });
            }
            return Doc;
        }

        private static string ReadText(string strAbsFilePath, CharacterEncoding.CodePage enCharCodePage)
        {
            byte[] ARR_btData = File.ReadAllBytes(strAbsFilePath);
            if ((int)enCharCodePage == Encoding.Unicode.CodePage || (int)enCharCodePage == Encoding.BigEndianUnicode.CodePage)
            {
                return Encoding.GetEncoding((int)enCharCodePage).GetString(ARR_btData).TrimStart('\uFEFF');
            }

            IChWideTextBuffer TextBuffer = new IChWideTextBuffer(enCharCodePage);
            return TextBuffer.Convert(ARR_btData, 0, ARR_btData.Length).TrimStart('\uFEFF');
        }
    }
}
