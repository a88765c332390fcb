using ValvoVia.Sockets.Serial;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Drabedex
{
    /// <summary>
    /// Collections of helper methods for Telerik controls
    /// </summary>
    internal static class CommonControlHelper
    {
        /// <summary>
        /// Asynchronously updates serial port list item for given <see cref="RadComboBox"/> control.
        /// </summary>
        /// <param name="TargetComboBox">given <see cref="RadComboBox"/> control to be updated </param>
        /// <param name="MsgOnlyItemContainerStyle">Style for message items</param>
        /// <param name="DefaultItemContainerStyle">Style for valid serial port items</param>
        /// <returns></returns>
        public static async Task UpdateSerialPortItemsAsync(RadComboBox TargetComboBox, Style MsgOnlyItemContainerStyle, Style? DefaultItemContainerStyle = null)
        {
            Cursor CURSOR_ori = TargetComboBox.Cursor;
            string strOriText = TargetComboBox.Text;

            TargetComboBox.Cursor = Cursors.Wait;
            TargetComboBox.ItemContainerStyle = MsgOnlyItemContainerStyle;
            TargetComboBox.ItemsSource = new IChSerialDevice.IChSerialPortItem[]
            {
                IChSerialDevice.IChSerialPortItem.Create("Updating serial port list...", null)
            };
            TargetComboBox.Text = strOriText;

            IReadOnlyList<IChSerialDevice.IChSerialPortItem>? arrSerialPortItems = await IChSerialDevice.GetPortItemsAsync();

            if (arrSerialPortItems == null)
            {
                TargetComboBox.ItemsSource = new IChSerialDevice.IChSerialPortItem[]
                {
                    IChSerialDevice.IChSerialPortItem.Create("No serial ports found.", null)
                };
            }
            else
            {
                TargetComboBox.ItemContainerStyle = DefaultItemContainerStyle;
                TargetComboBox.ItemsSource = arrSerialPortItems;
            }

            TargetComboBox.Text = strOriText;
            TargetComboBox.Cursor = CURSOR_ori;
        }
    }
}
