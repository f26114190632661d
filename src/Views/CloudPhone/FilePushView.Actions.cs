/*
 * Handles user actions for the file push page through the view model in DataContext. On first load
 * it starts the view model and hooks the host window's Closed event, so a title-bar close also
 * detaches and closes the view model. Clicks are forwarded only when the sender carries the
 * expected data type.
 */
using System.Windows;
using ZalveLix.Models;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 文件推送：用户操作
/// </summary>
public partial class FilePushView
{
    /// <summary>
    /// Casts on every access; throws if DataContext is not a FilePushViewModel.
    /// </summary>
    private FilePushViewModel VM => (FilePushViewModel)DataContext;

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes this run only once, even if Loaded fires again.
        Loaded -= View_Loaded;
        VM.Loaded();

        // 标题栏关闭时也停止监听推送记录
        if (Window.GetWindow(this) is { } win)
        {
            win.Closed += (_, _) =>
            {
                var vm = VM;
                // View is cleared before Close is called.
                vm.View = null;
                vm.Close();
            };
        }
    }

    private void Meal_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is MealIconInfoViewModel meal)
        {
            VM.BuyVipTypeItemSelected(meal);
        }
    }

    private void Group_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PhoneGroupModel group)
        {
            VM.GroupItemSelected(group);
        }
    }

    private void AllSelected_Click(object sender, RoutedEventArgs e) => VM.AllItemSelected();

    private void Phone_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PhoneItemViewModel phone)
        {
            VM.PhoneItemSelected(phone);
        }
    }

    private void Push_Click(object sender, RoutedEventArgs e) => VM.Push();

    private void Close_Click(object sender, RoutedEventArgs e) => VM.Close();
}
