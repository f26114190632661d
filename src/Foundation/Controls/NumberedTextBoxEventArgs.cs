using System.Windows;
using System.Windows.Controls;

namespace ZalveLix.Foundation.Controls;
/// <summary>
/// 文本框换行改变事件参数
/// </summary>
public class NumberedTextBoxLineChangedArgs : EventArgs
{
    /// <summary>
    /// Lines is fixed when the event is raised; handlers get a snapshot of the count, not a live
    /// value.
    /// </summary>
    public NumberedTextBoxLineChangedArgs(int lines)
    {
        Lines = lines;
    }

    /// <summary>
    /// 行数
    /// </summary>
    public int Lines { get; }
}

/// <summary>
/// 文本框改变事件参数
/// </summary>
public class NumberedTextBoxTextChangedArgs : EventArgs
{
    /// <summary>
    /// 文本框改变事件参数
    /// </summary>
    /// <param name="textBox"></param>
    public NumberedTextBoxTextChangedArgs(TextBox textBox)
    {
        // This is a reference to the raising box, so handlers read its current text rather than a
        // copy.
        TextBox = textBox;
    }

    /// <summary>
    /// 发起改变事件的当前文本框对象
    /// </summary>
    public TextBox TextBox { get; }
}
