/*
 * Holds text taken from the local clipboard for a cloud phone window and passes it to the owning
 * media channel view model. Paste fills Text from the local clipboard. Send hands Text to the
 * owner. Close asks the owner to toggle the clipboard panel.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace ZalveLix.ViewModels;

/// <summary>
/// 云机窗口的剪贴板：把本机文本粘贴到云机
/// </summary>
public partial class ClipboardViewModel : ViewModelBase
{
    private readonly VMediaChannelViewModel owner;

    /// <summary>
    /// 上次从本机剪贴板取到的文本
    /// </summary>
    private string lastLocalText = "";

    [ObservableProperty]
    private string text = "";

    /// <summary>
    /// 文本将发往的设备数（同步操作时为同步设备数）
    /// </summary>
    [ObservableProperty]
    private int syncOpDeviceCount = 1;

    public ClipboardViewModel(VMediaChannelViewModel owner)
    {
        this.owner = owner;
    }

    /// <summary>
    /// 取本机剪贴板的文本（onlyChanged：只在本机又复制了新文本时取）
    /// </summary>
    public void Paste(bool onlyChanged)
    {
        // Clipboard access can throw when another process holds the clipboard; the error is logged
        // and Text is left unchanged.
        try
        {
            var local = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            // An empty clipboard never clears Text, and with onlyChanged the same text copied
            // again is ignored, so repeated calls don't overwrite Text.
            if (local.Length == 0 || (onlyChanged && local == lastLocalText))
            {
                return;
            }
            Text = lastLocalText = local;
        }
        catch (Exception e)
        {
            Log.Error(e, "ClipboardViewModel.Paste");
        }
    }

    /// <summary>
    /// 发送到云机
    /// </summary>
    public void Send()
    {
        owner.SendClipboard(Text);
    }

    /// <summary>
    /// 关闭
    /// </summary>
    public void Close()
    {
        owner.ToggleClipboard();
    }
}
