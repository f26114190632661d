/*
 * Shows a modal confirm dialog. Every public overload funnels into Show, which fills a new view
 * model with the title, cancel flag, OK text and inline content, then opens a VMessageDialogWindow
 * over it. Plain text is wrapped in one Run, and the overloads without an owner use V.MainWindow.
 * The result is the bool? from Window.ShowDialog.
 */
using System.Windows;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.Foundation.Extensions;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels;

/// <summary>
/// 确认弹窗
/// </summary>
public partial class VMessageDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Dialog heading; empty until Show sets it.
    /// </summary>
    [ObservableProperty]
    private string title = "";

    /// <summary>
    /// Whether a cancel choice is offered; defaults to true, and Show always sets it from its
    /// caller.
    /// </summary>
    [ObservableProperty]
    private bool isCancel = true;

    [ObservableProperty]
    private string okText = "确定";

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

    /// <summary>
    /// 在主窗口上弹出确认框（含取消）
    /// </summary>
    public static bool? ShowDialog(string title, string text)
    {
        return Show(V.MainWindow, title, [new Run(text)], true);
    }

    /// <summary>
    /// 在主窗口上弹出确认框（含取消）
    /// </summary>
    public static bool? ShowDialog(string title, List<Inline> inlines)
    {
        return Show(V.MainWindow, title, inlines, true);
    }

    /// <summary>
    /// 弹出确认框（含取消）
    /// </summary>
    public static bool? ShowDialog(Window? owner, string title, string text)
    {
        return Show(owner, title, [new Run(text)], true);
    }

    /// <summary>
    /// 弹出确认框（无取消，指定确定按钮文字）
    /// </summary>
    public static bool? ShowDialogNoCancel(Window? owner, string title, string text, string okText)
    {
        return Show(owner, title, [new Run(text)], false, okText);
    }

    /// <summary>
    /// 弹出确认框（含取消），正文下方显示红色提示
    /// </summary>
    public static bool? ShowDialogForRedTipsShow(Window? owner, string title, string text, string redTips)
    {
        // The text and the tip are separated by a LineBreak, and only the tip Run gets the fixed
        // hex foreground.
        return Show(owner, title, [new Run(text), new LineBreak(), new Run(redTips) { Foreground = "#FE5C5B".Brush() }], true);
    }

    private static bool? Show(Window? owner, string title, IEnumerable<Inline> inlines, bool isCancel, string okText = "确定")
    {
        var vm = new VMessageDialogViewModel { Title = title, IsCancel = isCancel, OkText = okText };
        // Inlines is get-only, so the content is added to the existing list rather than assigned.
        vm.Inlines.AddRange(inlines);
        var window = new VMessageDialogWindow(vm);
        // The owner is attached only when it is loaded; otherwise the dialog opens with no owner.
        if (owner != null && owner.IsLoaded && owner != window) window.Owner = owner;
        return window.ShowDialog();
    }
}
