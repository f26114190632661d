/*
 * Hosts a tabbed purchase page whose tab flags (buy, batch buy, renewal, order) are bound
 * elsewhere, and whose ToBuy, ToBuyBatch, ToRenewal and ToOrder methods swap UCContent for a
 * freshly built view. Other code chooses the opening tab by setting the static ToPage before the
 * page loads. Loaded consumes ToPage and then asks the server whether batch buying should be
 * shown.
 */
using ZalveLix.Business;
using ZalveLix.Models;
using System.Windows;
using ZalveLix.Pages.CloudPhone;
using ZalveLix.Views.CloudPhone;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class BuyViewModel : ViewModelBase
{
    [ObservableProperty]
    UserControl uCContent;

    [ObservableProperty]
    bool buy;

    [ObservableProperty]
    bool buyBatch;

    [ObservableProperty]
    Visibility buyBatchVisibility = Visibility.Collapsed;

    [ObservableProperty]
    bool renewal;

    [ObservableProperty]
    bool order;

    /// <summary>
    /// Read once by Loaded: 0 selects buy, 1 renewal, 6 batch buy, and any other value selects
    /// order.
    /// </summary>
    public static int ToPage;
    public static string FromPhoneType;
    public static string FromAndroidVersion;

    public async void Loaded()
    {
        await V.LoadMealIcon();
        if (ToPage == 0)
        {
            Buy = true;
        }
        else if (ToPage == 1)
        {
            Renewal = true;
        }
        else if (ToPage == 6)
        {
            BuyBatch = true;
        }
        else
        {
            Order = true;
        }
        // Reset after use, so a later load with no new request opens on the buy tab.
        ToPage = 0;

        try
        {
            var buyBatchResult = await VLogic.GetPhoneMealBatchSwitch();
            // Only a data field that reads as true shows batch buying; a null result or a false
            // value collapses it.
            if (buyBatchResult?.As<bool>("data") == true)
            {
                BuyBatchVisibility = Visibility.Visible;
            }
            else
            {
                BuyBatchVisibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // On failure the visibility keeps its previous value, which is Collapsed on first
            // load.
            Serilog.Log.Error(ex, "BuyViewModel.GetPhoneMealBatchSwitch");
        }
    }

    public void ToBuy()
    {
        // The static phone type and Android version are passed into each new buy view and are not
        // cleared here.
        UCContent = new BuyMP
        {
            FromPhoneType = FromPhoneType,
            FromAndroidVersion = FromAndroidVersion
        };
    }

    public void ToBuyBatch()
    {
        UCContent = new BuyBatchView();
    }

    public void ToRenewal()
    {
        UCContent = new RenewalView();
    }

    public void ToOrder()
    {
        UCContent = new OrderRecord();
    }
}
