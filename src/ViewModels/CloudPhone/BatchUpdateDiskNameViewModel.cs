/*
 * Renames devices in bulk as prefix + sequence number + suffix, within a 12-character limit. The
 * constructor numbers the phones from 1 and clears their pending names. Each change to the prefix,
 * suffix or start number is checked against the combined length: over the limit, the last
 * character is dropped, otherwise every pending name is regenerated. Ok rejects names longer than
 * 12 characters and submits the whole list, setting DialogResult to true on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using ZalveLix.Business;
using ZalveLix.Foundation.Extensions;
using ZalveLix.Views;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 设备号编辑窗口
/// </summary>
public partial class BatchUpdateDiskNameViewModel : ViewModelBase
{
	private Window? Window => VDialogPageView.Get(View);

	public ObservableCollection<PhoneItemViewModel> PhoneModels { get; set; }

	[ObservableProperty]
	private string prefix;

	[ObservableProperty]
	private string suffix;

	[ObservableProperty]
	private string startNumber;

	/// <summary>
	/// 前缀文本框最大长度
	/// </summary>
	[ObservableProperty]
	private int prefixMaxLength = 11;

	/// <summary>
	/// 后缀文本框最大长度
	/// </summary>
	[ObservableProperty]
	private int suffixMaxLength = 11;

	/// <summary>
	/// 序号文本框最大长度
	/// </summary>
	[ObservableProperty]
	private int startNumberLength = 4;

	public BatchUpdateDiskNameViewModel(List<PhoneItemViewModel> phoneModels)
	{
		PhoneModels = phoneModels.AddRange((m, index) =>
		{
			m.NumberOrder = index + 1;
			m.ReDiskName = "";
		});

		// Reserves room for the number's digits: 5 phones give 12 - 1 = 11, 120 phones give 12 - 3
		// = 9.
		PrefixMaxLength = SuffixMaxLength = 12 - PhoneModels.Count.ToString().Length;
	}

	public void Close()
	{
		// DialogResult false before closing lets the opener see the dialog as cancelled.
		if (Window is { } win)
		{
			win.DialogResult = false;
		}
		Window?.Close();
	}

	public void WindowMove()
	{
		Window?.DragMove();
	}

	public async void Ok()
	{
		//提交
		if (PhoneModels.Any(x => x.ReDiskName.Length > 12))
		{
			VToastBox.Show(Window, "重命名超过字符最大限制，请删除文字", 60, 170, 2000, VToastState.Error);
			return;
		}

		var result = await VLogic.UpdateDiskNameList([.. PhoneModels]);
		if (result?.IsSuccess == true)
		{
			Window.DialogResult = true;
			VToastBox.ShowSuccess(result.msg);
		}
		else
		{
			VToastBox.Show(Window, result?.msg ?? "", 60, 170, 2000, VToastState.Warning);
		}
	}

	private void PreUpdateDiskNames()
	{
		int number = 1;
		int numberMax = 1;
		int numberLength = 0;
		// An empty start number means names start at 1 with no padding; int.Parse expects digits
		// only.
		if (!string.IsNullOrWhiteSpace(StartNumber))
		{
			numberLength = StartNumber.Length;
			number = int.Parse(StartNumber);
			numberMax = StartNumber.Length == 1
				? 9 : StartNumber.Length == 2
				? 99 : StartNumber.Length == 3
				? 999 : 9999;
		}
		PhoneModels.ForEach(x =>
		{
			// Padding to the typed width holds until the width's maximum is passed: start "098"
			// with three phones gives 098, 099, 100.
			string numberText = number <= numberMax ? number.ToString().PadLeft(numberLength, '0') : number.ToString();
			x.ReDiskName = Prefix + numberText + Suffix;

			number++;
		});
	}

	partial void OnPrefixChanged(string value)
	{
		if (value is null)
		{
			return;
		}

		// An empty start number still counts as one digit, because generated names always get a
		// number. Example: prefix of 10, suffix of 1 and empty number give 12; one more character
		// makes 13 and is trimmed.
		var len = value.Length + (Suffix?.Length ?? 0) + (StartNumber?.Length is null or 0 ? 1 : StartNumber.Length);
		if (len > 12)
		{
			// Assigning the shortened value runs this handler again, and that pass regenerates the
			// names.
			Prefix = value[..^1];
			return;
		}

		PreUpdateDiskNames();
	}

	partial void OnSuffixChanged(string value)
	{
		if (value is null)
		{
			return;
		}

		var len = (Prefix?.Length ?? 0) + value.Length + (StartNumber?.Length is null or 0 ? 1 : StartNumber.Length);
		if (len > 12)
		{
			Suffix = value[..^1];
			return;
		}

		PreUpdateDiskNames();
	}

	partial void OnStartNumberChanged(string value)
	{
		if (value is null)
		{
			return;
		}

		var len = (Prefix?.Length ?? 0) + (Suffix?.Length ?? 0) + (value.Length is 0 ? 1 : value.Length);
		if (len > 12)
		{
			VToastBox.Show(Window, "序号超过最大限制", 60, 170, 2000, VToastState.Error);
			// As with the prefix, assigning the shortened value re-enters this handler for the
			// regeneration.
			StartNumber = value[..^1];
			return;
		}

		PreUpdateDiskNames();
	}

	public void NumberUp()
	{
		// At 9999, or when the text is not a number, the counter wraps back to 1.
		if (int.TryParse(StartNumber, out int currentNumber) && currentNumber < 9999)
		{
			StartNumber = (currentNumber + 1).ToString();
		}
		else
		{
			StartNumber = "1";
		}
	}

	public void NumberDown()
	{
		// Values above 0 step down, so 1 goes to 0; at 0 or on unparsable text it resets to 1.
		if (int.TryParse(StartNumber, out int currentNumber) && currentNumber > 0)
		{
			StartNumber = (currentNumber - 1).ToString();
		}
		else
		{
			StartNumber = "1";
		}
	}
}
