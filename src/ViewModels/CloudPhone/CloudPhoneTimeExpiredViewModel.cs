/*
 * A dialog whose renew command opens the purchase page on its renewal tab, closes the dialog, then
 * calls DownlineTime with the phone's id and ignores the response.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using ZalveLix.Models;
using ZalveLix.Views;
using System;

namespace ZalveLix.ViewModels.CloudPhone;

public class CloudPhoneTimeExpiredViewModel : ViewModelBase
{
    private Window? Window => VDialogPageView.Get(View);

    public RelayCommand TimeExpiredCommand { get; set; }

    public RelayCommand CloseWindowCommand { get; set; }

    public CloudPhoneTimeExpiredViewModel(CloudPhoneModel phoneObj)
    {
        TimeExpiredCommand = new(async () =>
        {
            // Must be set before navigating, because BuyViewModel.Loaded reads it to select the
            // renewal tab.
            BuyViewModel.ToPage = 1;
            V.MainWindow.VM.ToBuy();
            Window.Close();

            await Http.GetAsync($"{ApiUri.DownlineTime}?userCardId={phoneObj.id}", V.AuthorizationHeader);
        });
        CloseWindowCommand = new(() =>
        {
            Window.Close();
        });
    }
}
