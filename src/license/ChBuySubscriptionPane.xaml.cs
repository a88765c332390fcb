/*
 * Lists the app's Microsoft Store products, lets the user pick one and buys it through
 * Windows.Services.Store. The constructor starts RefreshStoreItemsAfloat. That method shows a
 * progress ring and fills m_LST_StoreItems through DoRefreshStoreItemsAsync, wrapping each SKU in
 * an IChSubscriptionItem that supplies the display text and sort order. It then shows the buy
 * panel, or the retry message when nothing loaded; Retry repeats the refresh. Buy Now passes the
 * selected SKU to RequestPurchaseAsync, which needs the StoreContext created during refresh. After
 * the purchase dialog it reports the result and refreshes App.LicenseStatus. A purchase that
 * succeeded or was already owned, with no license error, closes the pane with Ok.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Threading.Tasks;
using System.Collections.Generic;

using ValvoVia;
using ValvoVia.Controls;
using Windows.Services.Store;

namespace Drabedex.Controls
{
    public partial class ChBuySubscriptionPane
    {
        /// <summary>
        /// Pairs a SKU with the text the combo box shows, through ToString.
        /// </summary>
        class IChSubscriptionItem
        {
            public string Title { get; private set; }
            public StoreSku StoreSku { get; private set; }

            public IChSubscriptionItem(string strTitle, StoreSku storeSku)
            {
                Title = strTitle;
                StoreSku = storeSku;
            }

            /// <summary>
            /// Returns null for a subscription without SubscriptionInfo, so that SKU is dropped.
            /// Example: BillingPeriod 1 with unit Month gives "per month", while 3 gives "per
            /// 3months" with no space. If the first description line is "Pro (family)", a
            /// subscription title becomes "per month (family)", but a non-subscription takes the
            /// whole line as its title. The final title is prefixed with currency code and base
            /// price, e.g. "USD $4.99 per month (family)".
            /// </summary>
            public static IChSubscriptionItem? Create(StoreSku storeSku)
            {
                string strTitle = string.Empty;
                if (storeSku.IsSubscription)
                {
                    if (storeSku.SubscriptionInfo == null)
                    {
                        return null;
                    }
                    strTitle = string.Format("per {0}{1}{2}", (storeSku.SubscriptionInfo.BillingPeriod > 1) ? storeSku.SubscriptionInfo.BillingPeriod.ToString() : "", storeSku.SubscriptionInfo.BillingPeriodUnit.ToString().ToLowerInvariant(), (storeSku.SubscriptionInfo.BillingPeriod > 1) ? "s" : "");
                }

                // Splitting on both CR and LF with empty entries removed keeps a "\r\n" break from
                // producing a blank first line.
                string[] lines = storeSku.Description.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines != null && lines.Length > 0)
                {
                    if (string.IsNullOrEmpty(strTitle))
                    {
                        strTitle = lines[0];
                    }
                    else
                    {
                        int nPos = lines[0].IndexOf('(');
                        if (nPos >= 0)
                        {
                            strTitle += " " + lines[0][nPos..];
                        }
                    }
                }
                strTitle = string.Format("{0} {1} {2}", storeSku.Price.CurrencyCode, storeSku.Price.FormattedBasePrice, strTitle);
                return new IChSubscriptionItem(strTitle, storeSku);
            }

            /// <summary>
            /// Prices are parsed with NumberStyles.Currency under the current culture. If either
            /// price fails to parse, the titles are compared instead; those start with currency
            /// code and price text.
            /// </summary>
            private static int ComparePrice(IChSubscriptionItem Item_1, IChSubscriptionItem Item_2)
            {
                try
                {
                    double nPrice1 = double.Parse(Item_1.StoreSku.Price.FormattedBasePrice, System.Globalization.NumberStyles.Currency);
                    double nPrice2 = double.Parse(Item_2.StoreSku.Price.FormattedBasePrice, System.Globalization.NumberStyles.Currency);
                    return nPrice1.CompareTo(nPrice2);
                }
                catch
                {
                    return string.Compare(Item_1.Title, Item_2.Title);
                }
            }

            /// <summary>
            /// Puts subscriptions before non-subscriptions, then orders each group by ascending
            /// price. This is the comparison used by List.Sort in DoRefreshStoreItemsAsync.
            /// </summary>
            public static int Compare(IChSubscriptionItem Item_1, IChSubscriptionItem Item_2)
            {
                if (Item_1.StoreSku.IsSubscription)
                {
                    if (!Item_2.StoreSku.IsSubscription)
                    {
                        return -1;
                    }
                }
                else if (Item_2.StoreSku.IsSubscription)
                {
                    return 1;
                }
                return ComparePrice(Item_1, Item_2);
            }

            public override string ToString() => Title;
        }

        /// <summary>
        /// Created on the first refresh and reused. RequestPurchaseAsync throws while it is still
        /// null.
        /// </summary>
        private StoreContext? m_ctxStore = null;
        private List<IChSubscriptionItem> m_LST_StoreItems = new();

        public ChBuySubscriptionPane()
        {
            InitializeComponent();
            RefreshStoreItemsAfloat();
        }

        private async void RefreshStoreItemsAfloat()
        {
            ShowProgressRing(true);
            BuyNowStackPanel.Visibility = Visibility.Collapsed;
            RetryMsgBorder.Visibility = Visibility.Hidden;
            await Dispatcher.InvokeAsync(async () =>
            {
                await DoRefreshStoreItemsAsync();
                ShowProgressRing(false);
                // The list is empty when the store query returned an ExtendedError or when no SKU
                // produced an item. Either way the retry message appears.
                if (m_LST_StoreItems.Count > 0)
                {
                    BuyNowStackPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    RetryMsgBorder.Visibility = Visibility.Visible;
                }
            });
        }

        private async Task DoRefreshStoreItemsAsync()
        {
            if (m_ctxStore == null)
            {
                m_ctxStore = StoreContext.GetDefault();
            }
            
            // ItemsSource is set to null before the shared list changes and assigned again
            // afterwards. This makes the combo box read the new contents of the same list
            // instance.
            SubscriptionComboBox.ItemsSource = null;
            m_LST_StoreItems.Clear();
            
            StoreProductQueryResult result = await m_ctxStore.GetAssociatedStoreProductsAsync(new string[] { "Durable" });
            // On a store error the list stays empty and ItemsSource stays null.
            if (result.ExtendedError == null)
            {
                foreach (var product in result.Products)
                {
                    foreach (var sku in product.Value.Skus)
                    {
                        IChSubscriptionItem? subscriptionItem = IChSubscriptionItem.Create(sku);
                        if (subscriptionItem != null)
                        {
                            m_LST_StoreItems.Add(subscriptionItem);
                        }
                    }
                }
                m_LST_StoreItems.Sort(IChSubscriptionItem.Compare);
                SubscriptionComboBox.ItemsSource = m_LST_StoreItems;
                // After sorting, index 0 is the cheapest subscription whenever any subscription
                // exists.
                SubscriptionComboBox.SelectedIndex = 0;
            }
        }

        private void HyperlinkUri_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Hyperlink hyperlink)
            {
                UIHelper.OpenUrl(hyperlink.NavigateUri.OriginalString, true);
            }
        }

        private async void BuyNowButton_Click(object sender, RoutedEventArgs e)
        {
            if (SubscriptionComboBox.SelectedItem is IChSubscriptionItem item)
            {
                await RequestPurchaseAsync(item.StoreSku);
            }
        }

        private async Task RequestPurchaseAsync(StoreSku sku)
        {
            bool bClose = false;
            string? strErrorMsg = null;
            MessageBoxImage nIcon = MessageBoxImage.Information;
            try
            {
                ArgumentNullException.ThrowIfNull(m_ctxStore, nameof(m_ctxStore));

                // Desktop apps must tie the StoreContext to an owner window handle before the
                // store purchase UI can appear.
                WinRT.Interop.InitializeWithWindow.Initialize(m_ctxStore, new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle);
                StorePurchaseResult result = await sku.RequestPurchaseAsync();
                // The ring shows only after the store dialog returns, while the license status
                // refreshes.
                ShowProgressRing(true);
                switch (result.Status)
                {
                    case StorePurchaseStatus.Succeeded:
                    case StorePurchaseStatus.AlreadyPurchased:
                        await App.LicenseStatus.UpdateAsync();
                        // A non-empty error from the license refresh is shown with the error icon
                        // and keeps the pane open.
                        strErrorMsg = App.LicenseStatus.ClearLastError();
                        if (string.IsNullOrEmpty(strErrorMsg))
                        {
                            strErrorMsg = (result.Status == StorePurchaseStatus.AlreadyPurchased) ? "You already own the selected subscription." : string.Format("Microsoft Store has successfully processed your order. Your subscription status will be fully updated when you restart {0}.", "Drabedex");
                            bClose = true;
                        }
                        else
                        {
                            nIcon = MessageBoxImage.Error;
                        }
                        break;
                    // The user declined the purchase, so no message is shown.
                    case StorePurchaseStatus.NotPurchased:
                        break;
                    case StorePurchaseStatus.NetworkError:
                    case StorePurchaseStatus.ServerError:
                    // Any status not handled above, including unknown ones, gets the generic
                    // failure text, with the extended error message appended when one exists.
                    default:
                        strErrorMsg = "Microsoft Store failed to process your order due to a server or network error. Please try again later.";
                        if ((result.ExtendedError != null) && !string.IsNullOrEmpty(result.ExtendedError.Message))
                        {
                            strErrorMsg += "\n\n(" + result.ExtendedError.Message + ")";
                        }
                        nIcon = MessageBoxImage.Error;
                        break;
                }
            }
            catch (Exception ex)
            {
                // This also covers a null store context from ThrowIfNull.
                strErrorMsg = ex.Message;
                nIcon = MessageBoxImage.Error;
            }
            ShowProgressRing(false);

            if (!string.IsNullOrEmpty(strErrorMsg))
            {
                _ = await ChInlineMsgBox.ShowAsync(LayoutRootGrid, strErrorMsg, null, nIcon);
            }
            // Because ShowAsync is awaited, the pane closes only after the user dismisses the
            // message.
            if (bClose)
            {
                Close(ChCommitButtonsBar.EnumCommit.Ok);
            }
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e) => RefreshStoreItemsAfloat();

        /// <summary>
        /// The minimum size is 320 by 480, while DoShow opens the window at 480 by 490.
        /// </summary>
        protected override void OnBeforeShowingWindow(Telerik.Windows.Controls.RadWindow RootWindow, System.Windows.FrameworkElement PositionRefControl)
        {
            RootWindow.MinWidth = 320.0;
            RootWindow.MinHeight = 480.0;
            SetWindowChromeButtons(false, false, true);
            base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
        }

        private bool DoShow(FrameworkElement PositionRefControl)
        {
            return ShowInWindow(PositionRefControl, InlineDialogPane, 480.0, 490.0) == true;
        }

        public static bool Show(FrameworkElement PositionRefControl) => new ChBuySubscriptionPane().DoShow(PositionRefControl);
    }
}
