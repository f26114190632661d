/*
 * Lets the user pick uploaded files and push or install them on a set of cloud phones in one
 * request. Loading fetches one page of up to 500 file records of the current type, or of type 0
 * when the all-files toggle is on, and puts a placeholder "batch add" entry first that leads to
 * the upload page instead of being checked. Push sends the checked file ids with CardIds. On a
 * status 10001 partial failure it maps the failed resource ids back to card ids by index, asks the
 * user whether to continue, and re-sends to the available cards only. On success it closes this
 * dialog and opens a progress window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using System.Collections.ObjectModel;
using System.Windows;
using ZalveLix.Business;
using ZalveLix.Models;
using ZalveLix.Views;
using ZalveLix.Views.CloudPhone;

namespace ZalveLix.ViewModels.CloudPhone;

/// <summary>
/// 批量文件推送ItemViewModel
/// </summary>
public partial class BatchFilePushItemViewModel : FileItemViewModel
{
	/// <summary>
	/// 是否在添加文件列表
	/// </summary>
	[ObservableProperty]
	public bool isBatchAdd = false;

	public BatchFilePushItemViewModel(FileUploadInfoModel m) : base(m)
	{
	}
}

/// <summary>
/// 批量文件推送ViewModel
/// </summary>
public partial class BatchFilePushViewModel : ViewModelBase
{
	/// <summary>
	/// 所有文件
	/// </summary>
	[ObservableProperty]
	private bool isAllFile = false;

	[ObservableProperty]
	private int selectedCount = 0;

	/// <summary>
	/// Set by the constructor, so it refers to the most recently created instance.
	/// </summary>
	public static BatchFilePushViewModel? Self { get; private set; }

	/// <summary>
	/// 批量推送的云机Id
	/// </summary>
	public List<long> CardIds { get; init; }

	/// <summary>
	/// 批量推送的云机资源ID列表（与 CardIds 一一对应，用于 10001 partial 失败时精确定位）
	/// </summary>
	public List<long> CardResourceIds { get; init; }

	/// <summary>
	/// 推送类型，1安装 0推送
	/// </summary>
	public int FileType { get; init; }

	public string Title
	{
		get
		{
			if (FileType == 1)
			{
				return "批量安装";
			}
			return "批量推送";
		}
	}

	public string BtnText
	{
		get
		{
			if (FileType == 1)
			{
				return "批量安装";
			}
			return "批量推送";
		}
	}

	[ObservableProperty]
	private ObservableCollection<BatchFilePushItemViewModel> fileInfoList = [];

	public BatchFilePushViewModel() : base()
	{
		Self = this;

		_cancellationTokenSource = new CancellationTokenSource();
	}

	/// <summary>
	/// Cancels the token source but disposes it only after a two-second delay; being async void,
	/// the caller returns before disposal happens.
	/// </summary>
	public async void Close()
	{
		VDialogPageView.Get(this.View)?.Close();

		_cancellationTokenSource.Cancel();
		await Task.Delay(2000);

		_cancellationTokenSource.Dispose();
	}

	public void ItemSelected(BatchFilePushItemViewModel vm)
	{
		// The placeholder entry is not selectable: choosing it closes this dialog and switches the
		// main window to uploading.
		if (vm.IsBatchAdd)
		{
			Close();
			V.MainWindow.VM.ToUpload();
			return;
		}

		vm.IsChecked = !vm.IsChecked;
		SelectedCount = FileInfoList.Count(x => x.IsChecked);
	}

	public void Loaded()
	{
		FindData(FileType);
	}

	/// <summary>
	/// Async void: on a failed request the current list and count are left untouched, because
	/// clearing happens only after a successful response.
	/// </summary>
	private async void FindData(int fileType)
	{
		var res = await VLogic.GetPhoneFileRecords(fileType, page: 1, limit: 500);
		if (!res.IsSuccess)
		{
			return;
		}

		FileInfoList.Clear();
		SelectedCount = 0;
		var list = res.As()?.list ?? [];
		// Inserted at index 0 of the just-cleared list, so the placeholder always comes before the
		// fetched records.
		FileInfoList.Insert(0, new BatchFilePushItemViewModel(new()
		{
			fileName = "上传.batch_add",
			suffix = ".batch_add"
		})
		{
			IsBatchAdd = true
		});
		list.ForEach(x => FileInfoList.Add(new(x)));
	}

	/// <summary>
	/// Re-entry guard for Push: non-zero while a push is awaiting, reset in the finally block so
	/// every return path re-enables the button.
	/// </summary>
	int btnCount = 0;

	CancellationTokenSource _cancellationTokenSource;

	public async void Push()
	{
		if (btnCount > 0)
		{
			return;
		}
		btnCount++;

		try
		{
			if (CardIds == null)
			{
				return;
			}

			var files = FileInfoList.Where(x => x.IsChecked).ToList();
			var fileIds = files.Select(x => x.Info.id).ToList();
			var pushCardIds = CardIds;

			var res = await VLogic.CardPushFile(fileIds, pushCardIds);
			if (res == null)
			{
				VToastViewModel.Show(BtnText + "失败");
				return;
			}

			if (res.status == 10001)
			{
				var failedResourceIds = VPartialSupport.ParseFailedIdSet(res.data);
				// Mapping needs a non-empty failed set and CardResourceIds aligned index-for-index
				// with CardIds; otherwise only the server message is shown.
				bool canMap = failedResourceIds.Count > 0
					&& CardResourceIds != null
					&& CardResourceIds.Count == pushCardIds.Count;

				if (!canMap)
				{
					VToastViewModel.Show(res.msg ?? BtnText + "失败");
					return;
				}

				var unavailableResourceIds = new List<string>();
				var availableCardIds = new List<long>();
				// Example: CardIds [11,12,13], CardResourceIds [101,102,103], failed {102} gives
				// unavailable ["102"] and available [11,13].
				for (int i = 0; i < pushCardIds.Count; i++)
				{
					if (failedResourceIds.Contains(CardResourceIds[i]))
					{
						unavailableResourceIds.Add(CardResourceIds[i].ToString());
					}
					else
					{
						availableCardIds.Add(pushCardIds[i]);
					}
				}

				int failedCount = unavailableResourceIds.Count;

				// 0 台可用
				if (availableCardIds.Count == 0)
				{
					// A single selected card gets a toast; several cards get a dialog listing the
					// unavailable resource ids.
					if (pushCardIds.Count == 1)
					{
						// 单台零可用：直接 toast 提示
						VToastViewModel.Show($"该设备暂不支持当前操作{res.status}");
						return;
					}

					VPartialSupport.ShowNoAvailableDeviceDialog(failedCount, res.status, unavailableResourceIds, VDialogPageView.Get(View));
					return;
				}

				// 部分可用：弹出确认
				var actionTitle = FileType == 1 ? "批量安装确认" : "批量推送确认";
				bool? continueResult = VPartialSupport.ShowPartialFailedConfirmDialog(failedCount, availableCardIds.Count, res.status, unavailableResourceIds, actionTitle, VDialogPageView.Get(View));

				// Both false and null (dialog dismissed without choosing) abort the push.
				if (continueResult != true)
				{
					return;
				}

				// 续传：仅对可用设备重推（pushCardIds 用于下方 FilePushView 进度窗口）
				pushCardIds = availableCardIds;
				// Re-sends to the available cards only; a success here falls through to the check
				// below, which then passes.
				res = await VLogic.CardPushFile(fileIds, pushCardIds);
				if (res == null || !res.IsSuccess)
				{
					VToastViewModel.Show(res?.msg ?? BtnText + "失败");
					return;
				}
			}

			if (!res.IsSuccess)
			{
				VToastViewModel.Show(res.msg ?? BtnText + "失败");
				return;
			}

			Close();
			// The progress window gets new item view models over the selected file infos and the
			// card ids actually pushed, which are the reduced list after a partial retry.
			VDialogPageView.ShowDialog(new FilePushView(new()
			{
				FileUploadInfoModelList = files.Select(x => new FileItemViewModel(x.Info)).ToList(),
				Title = (FileType == 1 ? "安装进度" : "推送进度"),
				IsDevice = false,
				IsPush = true,
				UserCardIds = pushCardIds
			}));
		}
		catch (Exception ex)
		{
			Log.Error(ex, "BatchFilePush");
		}
		finally
		{
			btnCount = 0;
		}
	}

	/// <summary>
	/// Switching the all-files toggle reloads the list, which also clears the current selection.
	/// </summary>
	partial void OnIsAllFileChanged(bool value)
	{
		if (value)
		{
			FindData(0);
		}
		else
		{
			FindData(FileType);
		}
	}
}
