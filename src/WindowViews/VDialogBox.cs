/*
 * Shows a message with a fixed title and only an OK button, by delegating to
 * VMessageDialogViewModel.ShowDialogNoCancel.
 */
using System.Windows;
using System.Windows.Documents;
using ZalveLix.ViewModels;

namespace ZalveLix.WindowViews;

/// <summary>
/// 消息提示框（只有确定按钮）
/// </summary>
public static class VDialogBox
{
    /// <summary>
    /// 弹出提示
    /// </summary>
    public static bool? Show(Window? owner, List<Inline> inlines)
    {
        return VMessageDialogViewModel.ShowDialogNoCancel(owner, "提示", inlines);
    }
}
