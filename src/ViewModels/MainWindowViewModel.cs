using CommunityToolkit.Mvvm.ComponentModel;
using ZalveLix.ViewModels.CloudPhone;
using ZalveLix.Views.CloudPhone;

namespace ZalveLix.ViewModels;

/// <summary>
/// 主窗口
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// 打开文件页（上传文件）
    /// </summary>
    public void ToUpload()
    {
        ContentView = new Views.CloudPhone.FileView();
    }

    /// <summary>
    /// 当前内容页
    /// </summary>
    [ObservableProperty]
    private object? contentView;

    /// <summary>
    /// 打开购买页（BuyViewModel.ToPage 决定默认标签）
    /// </summary>
    public void ToBuy()
    {
        ContentView = new BuyView(new BuyViewModel());
    }
}
