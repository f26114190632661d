using System.Windows;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels;

/// <summary>
/// 确认弹窗
/// </summary>
public partial class VMessageDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    private string title = "";

    [ObservableProperty]
    private bool isCancel = true;

    /// <summary>
    /// 提示内容
    /// </summary>
    public List<Inline> Inlines { get; } = [];

    /// <summary>
    /// 弹出确认框（含取消）
    /// </summary>
    public static bool? ShowDialog(Window? owner, string title, List<Inline> inlines)
    {
        return Show(owner, title, inlines, true);
    }

    /// <summary>
    /// 弹出确认框（无取消）
    /// </summary>
    public static bool? ShowDialogNoCancel(Window? owner, string title, List<Inline> inlines)
    {
        return Show(owner, title, inlines, false);
    }

    private static bool? Show(Window? owner, string title, IEnumerable<Inline> inlines, bool isCancel)
    {
        var vm = new VMessageDialogViewModel { Title = title, IsCancel = isCancel };
        vm.Inlines.AddRange(inlines);
        var window = new VMessageDialogWindow(vm);
        if (owner != null && owner.IsLoaded && owner != window) window.Owner = owner;
        return window.ShowDialog();
    }
}
