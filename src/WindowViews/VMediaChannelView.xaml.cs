/*
 * Window for one cloud device's stream. It links the view model and forwards lifecycle, key and
 * button events to it. It also keeps a normal window's width matched to the video aspect. Closing
 * saves window data before Closed notifies the view model; state changes rescale and size changes
 * refit the video.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveLix.Models;
using ZalveLix.ViewModels;

namespace ZalveLix.WindowViews;

/// <summary>
/// 云机窗口：WebRTC 画面或 PaaS 原生画面，右侧为按键、旋转、清晰度、剪贴板等操作
/// </summary>
public partial class VMediaChannelView : Window
{
    public VMediaChannelViewModel ViewModel { get; }

    public VMediaChannelView(VMediaChannelViewModel vm)
    {
        InitializeComponent();
        ViewModel = vm;
        vm.View = this;
        DataContext = vm;
        Loaded += (_, _) => vm.Loaded();
        Closing += (_, _) => vm.SaveWindowData();
        Closed += (_, _) => vm.ViewClosed();
        Activated += (_, _) => vm.WindowActivated();
        StateChanged += (_, _) => vm.ApplyScale();
        SizeChanged += OnSizeChanged;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => FitVideo();

    /// <summary>
    /// 非平铺的普通窗口按画面比例调整宽度
    /// </summary>
    public void FitVideo()
    {
        // Skipped in tile mode, when maximised or minimised, and before the video area has a
        // height.
        if (ViewModel.IsTileMode || WindowState != WindowState.Normal || VideoArea.ActualHeight <= 0)
        {
            return;
        }
        // Width is the video height times the aspect plus the width outside the area. An area 800
        // high at aspect 0.5625 gives 450; with a window 600 wide and an area 500 wide, 100 is
        // added, giving 550.
        var width = VideoArea.ActualHeight * ViewModel.VideoAspect + (ActualWidth - VideoArea.ActualWidth);
        // Setting Width raises SizeChanged, which calls FitVideo again; the 2-unit threshold lets
        // that repeat call stop.
        if (Math.Abs(width - ActualWidth) >= 2)
        {
            Width = width;
        }
    }

    /// <summary>
    /// 键盘按键发往云机（剪贴板输入框里打字除外）
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a TextBox, such as the clipboard box, stay local.
        if (e.OriginalSource is TextBox)
        {
            return;
        }
        // Handled follows KeyInput's result, so keys it declines keep their normal routing.
        e.Handled = ViewModel.KeyInput(e.Key);
    }

    private void Home_Click(object sender, RoutedEventArgs e) => ViewModel.Home();

    private void Back_Click(object sender, RoutedEventArgs e) => ViewModel.Back();

    private void Switch_Click(object sender, RoutedEventArgs e) => ViewModel.Switch();

    private void VolumeUp_Click(object sender, RoutedEventArgs e) => ViewModel.VolumeUp();

    private void VolumeDown_Click(object sender, RoutedEventArgs e) => ViewModel.VolumeDown();

    private void Rotate_Click(object sender, RoutedEventArgs e) => ViewModel.Rotate();

    private void Clipboard_Click(object sender, RoutedEventArgs e) => ViewModel.ToggleClipboard();

    private void Shake_Click(object sender, RoutedEventArgs e) => ViewModel.Shake();

    /// <summary>
    /// Previous passes -1 and next passes 1 to SwitchPhone.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e) => ViewModel.SwitchPhone(-1);

    private void Next_Click(object sender, RoutedEventArgs e) => ViewModel.SwitchPhone(1);

    private void Reload_Click(object sender, RoutedEventArgs e) => ViewModel.Reload();

    private void Definition_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first newly selected item is used, and only if it is a VItemViewModel<int>;
        // pure deselections do nothing.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is VItemViewModel<int> item)
        {
            ViewModel.SetDefinition(item);
        }
    }

    private void App_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is AppPackageModel app)
        {
            ViewModel.OpenApp(app);
        }
    }
}
