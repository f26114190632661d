/*
 * Lets the user choose apps to stop on a group of cloud phones. Loading fills the common list from
 * the locally stored app table, then asks the phones one at a time for their app list until one
 * answers, keeping only packages not already in the common list. Ok merges the checked items of
 * both lists and writes them through VSQLite.InsertNew into the same table the common list is read
 * from. It then issues one group control call per app via the monitor view model, and closes only
 * if every call succeeded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using ZalveLix.Foundation;
using ZalveLix.Foundation.Extensions;
using ZalveLix.Models;
using ZalveLix.Views;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels.CloudPhone;

public partial class BatchStopViewModel : ViewModelBase
{
	[ObservableProperty]
	private ObservableCollection<AppPackageViewModel> commonAppList = [];

	[ObservableProperty]
	private ObservableCollection<AppPackageViewModel> noCommonAppList = [];

	public List<MachineMonitorItemViewModel>? CloudPhones { get; set; }

	/// <summary>
	/// 全局唯一的任务ID，用于获取应用列表和停止应用
	/// 生成 6 位任务ID
	/// </summary>
	private string taskId => $"{new Random().Next(100000, 1000000)}"; // 生成100000到999999之间的随机数作为任务ID

	public BatchStopViewModel()
	{
	}

	public void Loaded()
	{
		// Creating the table first lets the following select run on a fresh database.
		VSQLite.CreateTable<AppPackageModel>();

		VSQLite.Select<AppPackageModel>().ForEach(x =>
		{
			CommonAppList.Add(new(x));
		});

		GetAppList();
	}

	public void UnLoaded()
	{

	}

	public void Close()
	{
		VDialogPageView.Get(View)?.Close();
	}

	public async void Ok()
	{
		if (CloudPhones == null)
		{
			return;
		}

		var win = VDialogPageView.Get(View);
		if (win == null)
		{
			return;
		}

		var comAppList = CommonAppList.Where(x => x.IsChecked).ToList();
		var noComAppList = NoCommonAppList.Where(x => x.IsChecked).ToList();
		// Nothing checked in either list shows a prompt and keeps the dialog open.
		if (comAppList.Count == 0 && noComAppList.Count == 0)
		{
			VMessageDialogViewModel.ShowDialog(win, "提示", "请选择需要停止的应用！");
			return;
		}

		var list = comAppList.Union(noComAppList).ToList();
		var packageList = list.Select(x => new { packageName = x.AppPackage.PackageName, appName = x.AppPackage.AppName }).ToList();

		var reqJson = new { action = "closeAppWithPackage", taskId = taskId ?? "", packages = packageList }.Json();

		list.ForEach(x =>
		{
			VSQLite.InsertNew(x.AppPackage);
		});

		var success = true;
		foreach (var app in list)
		{
			// Results are combined with &=, so every app is still attempted after a failure; a
			// missing monitor instance counts as failure.
			success &= await (MultiWinMonitorViewModel.Self?.OneGroupControl(CloudPhones, 2, app) ?? ValueTask.FromResult(false));
		}
		// Any failure returns without a message and leaves the dialog open.
		if (!success)
		{
			return;
		}

		VMessageDialogViewModel.ShowDialog(win, "提示", " 停止操作已提交,将在1-2分钟内完成,若未能正常停\n止,请进入设备内手动操作");
		win.Close();
	}

	/// <summary>
	/// 获取应用列表
	/// </summary>
	private async void GetAppList()
	{
		if (CloudPhones == null)
		{
			return;
		}


		// 循环每个设备，直到获取成功
		for (int i = 0; i < CloudPhones.Count; i++)
		{
			var c = CloudPhones[i];
			// Reading taskId draws a new random number on each access; the device index is
			// appended, and 3000 is passed as the request limit.
			var list = await c.GetAppListAsync($"{this.taskId}_{i}", 3000);

			if (list != null)
			{
				// Walking backwards keeps RemoveAt from shifting items that are still to be
				// checked.
				for (int j = list.Count - 1; j >= 0; j--)
				{
					var app = list[j];
					if (CommonAppList.Any(x => x.AppPackage.PackageName == app.PackageName))
					{
						list.RemoveAt(j);
					}

				}

				// Only the first phone that returns a list is used; the remaining phones are not
				// queried.
				NoCommonAppList = list.Select(x => new AppPackageViewModel(x)).AddRange();
				return;
			}
		}

		// Reached only when every phone returned null, or when CloudPhones is empty.
		VToastBox.ShowError("获取应用列表失败，请稍后重试");
	}

}
