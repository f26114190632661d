/*
 * Code-behind for batch renaming. It forwards title dragging, number stepping, close and OK to the
 * view model, and limits the number box to digits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone;

/// <summary>
/// 批量修改名称：前缀 + 序号 + 后缀，或逐台修改
/// </summary>
public partial class BatchUpdateDiskNameView : UserControl
{
    private readonly BatchUpdateDiskNameViewModel vm;

    public BatchUpdateDiskNameView(BatchUpdateDiskNameViewModel vm)
    {
        this.vm = vm;
        vm.View = this;
        DataContext = vm;
        InitializeComponent();
    }

    private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => vm.WindowMove();

    /// <summary>
    /// Input is blocked unless every typed character is a digit: "7" passes, while "7a" or "-" is
    /// rejected. An empty string passes because All is true on empty.
    /// </summary>
    private void NumberBox_PreviewTextInput(object sender, TextCompositionEventArgs e) => e.Handled = !e.Text.All(char.IsDigit);

    private void NumberUp_Click(object sender, RoutedEventArgs e) => vm.NumberUp();

    private void NumberDown_Click(object sender, RoutedEventArgs e) => vm.NumberDown();

    private void Close_Click(object sender, RoutedEventArgs e) => vm.Close();

    private void Ok_Click(object sender, RoutedEventArgs e) => vm.Ok();
}
