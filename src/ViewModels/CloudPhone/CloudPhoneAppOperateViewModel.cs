/*
 * Lets the user pick apps and sends an app command to every phone in CloudPhones through
 * MultiWinMonitorViewModel.Self.OneGroupControl. The caller sets Suffix and CloudPhones before
 * loading. Loaded fetches the app list from the first phone that answers and keeps it in apps.
 * Search rebuilds AppList from apps, and the item checkboxes drive the three-state AllChecked.
 * After each command the list is fetched again.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.Foundation.Extensions;
using System.Collections.ObjectModel;
using System.Windows.Documents;
using System.Windows.Input;
using Serilog;
using System.Windows;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalveLix.Models;
using ZalveLix.WindowViews;
using ZalveLix.Views;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class CloudPhoneAppOperateViewModel : ViewModelBase
{
    #region

    /// <summary>
    /// Each constructor overwrites this, so it points at the most recently created instance.
    /// </summary>
    public static CloudPhoneAppOperateViewModel? Self { get; private set; }
    public string Suffix { get; set; }
    public List<MachineMonitorItemViewModel> CloudPhones { get; set; }

    /// <summary>
    /// Each read yields a new random number from 100000 to 999999.
    /// </summary>
    string taskId => $"{new Random().Next(100000, 1000000)}";

    private Window? Window => VDialogPageView.Get(View);

    [ObservableProperty]
    bool? allChecked = false;

    [ObservableProperty]
    ObservableCollection<AppPackageViewModel> appList = [];

    [ObservableProperty]
    string? searchText;

    [ObservableProperty]
    Visibility isNoneVisibility;

    /// <summary>
    /// Unfiltered source for Search, replaced only when a fetch succeeds.
    /// </summary>
    List<AppPackageModel> apps = [];

    #endregion

    public CloudPhoneAppOperateViewModel()
    {
        Self = this;
    }

    public async void Loaded()
    {
        await Task.Delay(1000);
        GetAppList();
    }

    public void UnLoaded()
    {

    }

    public void Close()
    {
        Window.Close();
    }

    public void Move()
    {
        if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            Window.DragMove();
        }
    }

    public void ClearText()
    {
        SearchText = "";
    }

    public void Search(RoutedEventArgs args)
    {
        // Events that are not key events, such as a button click, always search. Key events search
        // only on Enter.
        var keyEventArgs = args as KeyEventArgs;
        if (keyEventArgs != null)
        {
            if (keyEventArgs.Key != Key.Enter)
            {
                return;
            }
        }

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            AppList = apps.Select(x => new AppPackageViewModel(x)).AddRange();
        }
        else
        {
            // string.Contains is ordinal and case-sensitive, so "chrome" does not match "Chrome".
            // Rebuilding creates new view models, so earlier checks are dropped.
            AppList = apps.Where(x => x.AppName.Contains(SearchText)).Select(x => new AppPackageViewModel(x)).AddRange();
        }
        IsNoneVisibility = AppList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void AllCheckBox()
    {
        // A null (mixed) value is coerced to false, so every item is unchecked.
        AllChecked ??= false;
        AppList.ForEach(x => x.IsChecked = AllChecked ?? false);
    }

    public void ItemCheckBox()
    {
        // For example, 3 of 5 checked gives null, 5 of 5 gives true, and 0 gives false. An empty
        // list counts as all checked.
        int checkedCount = AppList.Count(x => x.IsChecked);
        if (checkedCount == AppList.Count)
        {
            AllChecked = true;
        }
        else if (checkedCount > 0)
        {
            AllChecked = null;
        }
        else
        {
            AllChecked = false;
        }
    }

    public async void Cmd()
    {
        if (CloudPhones == null)
        {
            return;
        }
        var packageList = AppList.Where(x => x.IsChecked).ToList();
        if (packageList.Count() == 0)
        {
            VToastBox.Show(Window, $"请选择要{Suffix}的应用", 60, 170, 2000);
            return;
        }
        // Launch takes exactly one package, so packageList[0] below is the only one.
        if (packageList.Count() > 1 && Suffix == "启动")
        {
            VToastBox.Show(Window, $"只能选择一个要{Suffix}的应用", 60, 170, 2000);
            return;
        }

        VLoding.Loading(Window, true);

        bool isSuccess = false;
        if (Suffix == "卸载")
        {
            isSuccess = true;
            foreach (var package in packageList)
            {
                // Starts true and is AND-ed, so one failed package marks the whole run failed
                // while the rest are still sent. A missing Self counts as failure.
                isSuccess &= await (MultiWinMonitorViewModel.Self?.OneGroupControl(CloudPhones, 0, package) ?? ValueTask.FromResult(false));
            }
        }
        else if (Suffix == "启动")
        {
            isSuccess = await (MultiWinMonitorViewModel.Self?.OneGroupControl(CloudPhones, 1, packageList[0]) ?? ValueTask.FromResult(false));
        }

        VLoding.Loading(Window, false);

        // The confirmation appears only on success. Failure shows nothing, but the list is still
        // refreshed.
        if (isSuccess)
        {
            var sentRun = new Run($"{Suffix}应用指令已发送{Environment.NewLine}")
            {
                Foreground = "#333333".Brush(),
                FontSize = 13
            };
            var retryRun = new Run($"若{Suffix}失败可重试")
            {
                Foreground = "#333333".Brush(),
                FontSize = 12
            };
            VDialogBox.Show(Window, [sentRun, retryRun]);
        }
        GetAppList();
    }

    async void GetAppList()
    {
        // A null or empty CloudPhones returns silently without the error toast.
        if (CloudPhones?.Count is null or <= 0)
        {
            return;
        }
        // Phones are asked in order with an index-suffixed task id. The first non-null result wins
        // and later phones are not queried.
        for (int i = 0; i < CloudPhones.Count; i++)
        {
            var result = await CloudPhones[i].GetAppListAsync($"{taskId}_{i}", 3000);
            if (result != null)
            {
                apps = result;
                AppList = result.Select(x => new AppPackageViewModel(x)).AddRange();
                IsNoneVisibility = AppList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                return;
            }
        }
        // Reached only when every phone returned null.
        VToastBox.ShowError("获取应用列表失败，请稍后重试");
    }
}
