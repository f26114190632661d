/*
 * Code-behind for creating or renaming a group. It forwards close and OK, and prepares the name
 * box on load.
 */
using System.Windows;
using System.Windows.Controls;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 新建分组 / 修改分组名称
/// </summary>
public partial class EditGroupView : UserControl
{
    private readonly EditGroupViewModel vm;

    public EditGroupView(EditGroupViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Focus plus SelectAll means typing replaces any existing name at once.
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Ok_Click(object sender, RoutedEventArgs e) => vm.Ok();
}
