/*
 * Handles the multi-window monitor's search, batch selection, sorting and single-device actions.
 * Search and sort changes update the view-model's lists and end in ShowItems, which rebuilds what
 * is shown. Batch mode gates selection: the rubber-band box works only while BatchModeChecked and
 * SyncOperateAllEnabled are both on, and turning batch mode off clears every selection. The box is
 * drawn by MouseDown and resized by MouseMove, and MouseUp hit-tests the item views under it and
 * toggles each hit view-model once. Single-device actions open a popup anchored to the clicked
 * element, then act on the device through the view-model looked up by id in phoneItemMap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ZalveLix.Business;
using ZalveLix.Foundation;
using ZalveLix.Foundation.Enums;
using ZalveLix.Foundation.External;
using ZalveLix.Models;
using ZalveLix.Views;
using ZalveLix.Views.CloudPhone;
using ZalveLix.WindowViews;

namespace ZalveLix.ViewModels.CloudPhone
{
    public partial class MultiWinMonitorViewModel : ViewModelBase
    {
        public void Search(string search)
        {
            // A blank or whitespace query leaves search mode and empties the result list; both
            // paths end in ShowItems so the visible list matches the new state.
            if (string.IsNullOrWhiteSpace(search))
            {
                IsSearchArea = false;
                SearchPhoneList = [];
                ShowItems();
                return;
            }
            IsSearchArea = true;
            SearchPhoneList = SearchPhone(search);
            ShowItems();
        }

        public void MultipleSearch(string[] search)
        {
            // An empty term array resets search the same way as a blank single query; otherwise
            // all terms go to the array overload of SearchPhone.
            if (search.Length == 0)
            {
                IsSearchArea = false;
                SearchPhoneList = [];
                ShowItems();
                return;
            }
            IsSearchArea = true;
            SearchPhoneList = SearchPhone(search);
            ShowItems();
        }

        public void OpenMultipleSearchWindow()
        {
            // With multiple search turned off, the call clears any active search through the
            // blank-query path instead of opening the dialog.
            if (!IsMultipleSearch)
            {
                Search("");
                return;
            }

            VDialogPageView.ShowDialog(new MultipleSearchView());
        }

        public void ExpandGroupPanel()
        {
            // The angle flips between 0 and 180; 0 pairs with a 280-wide panel and 180 with a zero
            // width, so the panel expands and collapses in step with the arrow.
            GroupPanelAngle = GroupPanelAngle == 0 ? 180 : 0;
            if (GroupPanelAngle == 0)
            {
                GroupPanelWidth = new(280);
            }
            else
            {
                GroupPanelWidth = new(0);
            }
        }

        public void PhoneItemBatchMode()
        {
            ApplyPhoneItemBatchMode(true);
        }

        public void PhoneItemBatchModeFromDrag()
        {
            ApplyPhoneItemBatchMode(false);
        }

        /// <summary>
        /// The button entry passes true and the drag entry passes false, so the tips popup can only
        /// appear when batch mode is switched on from the button.
        /// </summary>
        private void ApplyPhoneItemBatchMode(bool showTips)
        {
            if (BatchModeChecked && showTips)
            {
                // The popup shows unless the user has saved the no-tips setting through NoTips.
                IsNoTipsPopup = !V.UserSettings.MultiWinSelectModeNoTips;
            }

            foreach (var item in RawVMList)
            {
                // Only monitors that already exist are updated; items whose monitor is not yet
                // created are skipped.
                if (item.MonitorIfCreated is { } vm)
                {
                    vm.IsSelectedMode = BatchModeChecked;
                }
            }

            // The placeholder "new added" item is not in RawVMList, so it gets the mode on its
            // own.
            NewAddedItemVM.IsSelectedMode = BatchModeChecked;

            // Leaving batch mode drops every selection, so no hidden selection survives into
            // normal mode.
            if (!BatchModeChecked && PhoneSelectedList.Count > 0)
            {
                // A snapshot of the values is iterated, so the loop does not depend on the
                // dictionary staying unchanged while items are deselected.
                foreach (var item in PhoneSelectedList.Values.ToList())
                {
                    item.Selected = false;
                }

                PhoneSelectedList.Clear();
                SelectedItemCount = 0;
            }

            // Records the batch and sync-all pair as it stood when this mode was applied.
            lastSelectionConfig = (BatchModeChecked, SyncOperateAllEnabled);
        }

        public void InvertSelection()
        {
            // The flag is held true only while items are toggled in bulk and is lowered at the
            // end.
            AllItemSelectedChange = true;
            foreach (var model in PhoneItemList)
            {
                // Items whose IsNewAdded is Visible are the placeholder entry and are never
                // selectable.
                if (model.IsNewAdded != Visibility.Visible)
                {
                    model.Selected = !model.Selected;
                }
            }
            // The tri-state result is false when nothing is selected, true when the selected count
            // equals the list count minus the one placeholder, and null (partial) otherwise. With
            // 11 entries and 10 selected the result is true; with 4 selected it is null.
            AllItemSelected = PhoneSelectedList.Count <= 0 ? false : PhoneSelectedList.Count != PhoneItemList.Count - 1 ? null : true;// 注意：自己加进去的是假数据
            AllItemSelectedChange = false;
        }

        /// <summary>
        /// 根据选中台数，修改大框选中状态
        /// </summary>
        public void AllItemSelectedState()
        {
            AllItemSelectedChange = true;
            // A checked header with fewer than all real items selected selects everything;
            // otherwise a null (partial) state falls back to false, so Value below is never read
            // from null.
            if (ItemListSelected && PhoneSelectedList.Count < PhoneItemList.Count - 1)
            {
                AllItemSelected = true;
            }
            else
            {
                AllItemSelected ??= false;
            }

            // Outside batch mode the header state is forced to false, so the loop below deselects
            // every item.
            if (!BatchModeChecked)
            {
                AllItemSelected = false;
            }
            foreach (var model in PhoneItemList)
            {
                if (model.IsNewAdded != Visibility.Visible)
                {
                    model.Selected = AllItemSelected.Value;
                }
            }
            AllItemSelectedChange = false;
        }

        public void OpenMulti()
        {
            IsMultiPopup = true;
        }

        public void MultiSelect(int count)
        {
            IsMultiPopup = false;
            // -1 opens the dialog for a custom count instead of selecting directly.
            if (count == -1)
            {
                VDialogPageView.ShowDialog(new MultiSelectCountView());
                return;
            }
            // Items after the first count are deselected and the first count are selected, with
            // the placeholder skipped in both. If the placeholder is among the first count items,
            // fewer than count real items end up selected; count 10 with the placeholder in that
            // range selects 9.
            PhoneItemList.Skip(count).Where(x => x.IsNewAdded != Visibility.Visible).ToList().ForEach(x => x.Selected = false);
            foreach (var item in PhoneItemList.Take(count))
            {
                if (item.IsNewAdded != Visibility.Visible)
                {
                    item.Selected = true;
                }
            }
        }

        public void NoTips()
        {
            IsNoTipsPopup = false;
            // The opt-out is saved at once, so later batch-mode switches skip the tips popup.
            V.UserSettings.MultiWinSelectModeNoTips = true;
            V.UserSettings.Save();
        }

        public void SelectionBoxMouseDown(Point startPoint, Canvas selectionCanvas)
        {
            // Box selection needs both batch mode and sync-all enabled; otherwise the press is
            // ignored and no box is created.
            if (!BatchModeChecked || !SyncOperateAllEnabled)
            {
                return;
            }
            // A box left over from an unfinished drag is removed first, so only one box is ever on
            // the canvas.
            if (selectionBox != null)
            {
                selectionCanvas.Children.Remove(selectionBox);
                selectionBox = null;
            }

            selectionBox = new Rectangle()
            {
                Stroke = Brushes.Red,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                StrokeThickness = 1,
                Fill = new SolidColorBrush(Colors.Blue) { Opacity = 0.2 }
            };

            // The press point is the fixed corner; MouseMove and MouseRelease measure from it.
            selectionBoxStartPoint = startPoint;
            Canvas.SetLeft(selectionBox, selectionBoxStartPoint.X);
            Canvas.SetTop(selectionBox, selectionBoxStartPoint.Y);

            selectionCanvas.Children.Add(selectionBox);
        }

        public void SelectionBoxMouseMove(Point pos, Canvas selectionCanvas, ScrollViewer? sv)
        {
            if (!BatchModeChecked)
            {
                return;
            }

            if (selectionBox == null)
            {
                return;
            }
            if (!SyncOperateAllEnabled)
            {
                return;
            }

            // The rectangle is normalised so any drag direction gives a positive size. Start
            // (100,50) with pointer (40,80) gives x 40, y 50, width 60, height 30.
            var x = Math.Min(pos.X, selectionBoxStartPoint.X);
            var y = Math.Min(pos.Y, selectionBoxStartPoint.Y);
            var width = Math.Abs(pos.X - selectionBoxStartPoint.X);
            var height = Math.Abs(pos.Y - selectionBoxStartPoint.Y);

            selectionBox.Width = width;
            selectionBox.Height = height;
            Canvas.SetLeft(selectionBox, x);
            Canvas.SetTop(selectionBox, y);
            // Near the right edge the drag is ended as if the button were released: 25 pixels
            // inside when a vertical scroll bar is visible, which keeps the box off the bar, and 5
            // pixels inside when it is not.
            if (sv != null && sv.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                if (pos.X > selectionCanvas.ActualWidth - 25)
                {
                    SelectionBoxMouseUp(pos, selectionCanvas);
                }
            }
            else
            {
                if (pos.X > selectionCanvas.ActualWidth - 5)
                {
                    SelectionBoxMouseUp(pos, selectionCanvas);
                }
            }
        }

        public void SelectionBoxMouseUp(Point endPoint, Canvas selectionCanvas)
        {
            MouseRelease(endPoint, selectionCanvas);
        }

        public void CancelSelectionBox(Canvas selectionCanvas)
        {
            // The box is removed only when this canvas still holds it, but the field is cleared
            // either way, so later moves and releases do nothing.
            if (selectionBox != null && selectionBox.Parent == selectionCanvas)
            {
                selectionCanvas.Children.Remove(selectionBox);
            }
            selectionBox = null;
        }

        void MouseRelease(Point endPoint, Canvas selectionCanvas)
        {
            // Without an active box, for example after CancelSelectionBox or an edge auto-release,
            // a release does nothing.
            if (!BatchModeChecked || selectionBox == null)
            {
                return;
            }

            // Rect built from two points normalises itself, so the drag direction does not matter
            // here either.
            var selectionRect = new Rect(selectionBoxStartPoint, endPoint);
            selectionCanvas.Children.Remove(selectionBox);
            selectionBox = null;

            ToggleElementsWithinSelection(selectionCanvas, selectionRect);
        }

        void ToggleElementsWithinSelection(Canvas selectionCanvas, Rect selectionRect)
        {
            // The canvas must sit in a Grid whose ItemsControl child is named "VItemsControl"; if
            // either is missing, nothing is toggled.
            if (selectionCanvas.Parent is not Grid parentGrid)
            {
                return;
            }

            var itemsControl = parentGrid.Children.OfType<ItemsControl>().FirstOrDefault(x => x.Name == "VItemsControl");
            if (itemsControl == null)
            {
                return;
            }
            // Layout is brought up to date so the transforms and view bounds used below reflect
            // current positions.
            itemsControl.UpdateLayout();

            // The box is drawn in canvas coordinates, so it is moved into the items control's
            // space before hit testing.
            var transform = selectionCanvas.TransformToVisual(itemsControl);
            var correctedSelectionRect = transform.TransformBounds(selectionRect);

            var geometry = new RectangleGeometry(correctedSelectionRect);

            // A set is used because several visuals of one item view can be hit. Without it, a
            // view hit on both its cover and its border would be toggled twice and end up
            // unchanged.
            var hitViewModels = new HashSet<MachineMonitorItemViewModel>();

            VisualTreeHelper.HitTest(itemsControl, null,
                result =>
                {
                    if (result is GeometryHitTestResult geometryResult && geometryResult.IntersectionDetail != IntersectionDetail.Empty)
                    {
                        //因为碰撞检测，检测到的可视元素可能是“机器封面”或“闪烁边框”，需向上查找检测到的真正UserControl
                        var view = FindVisualParent<MachineMonitorItemView>(geometryResult.VisualHit);
                        
                        if (view != null)
                        {
                            //检查各UserControl的位置是否与选择区相交
                            if (view.DataContext is MachineMonitorItemViewModel vm && vm.IsNewAdded != Visibility.Visible)
                            {
                                // Each found view's own bounds are checked again against the box
                                // in the same coordinate space, so a view counts only when its
                                // rectangle truly intersects the box.
                                var relativeBounds = view
                                    .TransformToVisual(itemsControl)
                                    .TransformBounds(new(0, 0, view.ActualWidth, view.ActualHeight));

                                if (correctedSelectionRect.IntersectsWith(relativeBounds))
                                {
                                    hitViewModels.Add(vm);
                                }
                            }
                        }
                    }
                    // Testing continues after every result so all views under the box are
                    // collected.
                    return HitTestResultBehavior.Continue;
                },
                new GeometryHitTestParameters(geometry));

            // Hit items are toggled rather than set, so dragging over already selected items
            // deselects them.
            foreach (var viewmodel in hitViewModels)
            {
                viewmodel.Selected = !viewmodel.Selected;
            }
        }

        /// <summary>
        /// The search starts at the parent, so the starting visual never matches itself; it returns
        /// null once the tree root is passed without a match.
        /// </summary>
        T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null)
            {
                return null;
            }
            if (parent is T typedParent)
            {
                return typedParent;
            }
            return FindVisualParent<T>(parent);
        }

        public void OpenListOrderPopup(Image image)
        {
            OrderTargetPopup = image;
            IsOrderPopup = true;
        }

        public async void PhoneListOrder(int mode)
        {
            IsOrderPopup = false;
            // The short delay lets the order popup close before the lists are rebuilt.
            await Task.Delay(10);

            // The int is cast without checking; a value outside the known orders falls to the
            // default branches and keeps the current order.
            phoneItemOrder = (PhoneItemOrder)mode;
            SortRawPhoneList();
            SortGroupUserCards();

            ShowItems();
            // The chosen order is saved, so it can be applied again next time.
            V.UserSettings.PhoneListOrder = mode;
            V.UserSettings.Save();
        }

        private void SortRawPhoneList()
        {
            List<PhoneItemViewModel> phoneList;
            switch (phoneItemOrder)
            {
                case PhoneItemOrder.NameAsc:
                    // Every case sorts ascending; the direction comes from the separate Asc or
                    // Desc key on the phone model.
                    phoneList = RawVMList.OrderBy(x => x.Phone.DiskNameOrderAsc).ToList();
                    break;
                case PhoneItemOrder.NameDesc:
                    phoneList = RawVMList.OrderBy(x => x.Phone.DiskNameOrderDesc).ToList();
                    break;
                case PhoneItemOrder.TimeAsc:
                    phoneList = RawVMList.OrderBy(x => x.Phone.ValidTimeOrderAsc).ToList();
                    break;
                case PhoneItemOrder.TimeDesc:
                    phoneList = RawVMList.OrderBy(x => x.Phone.ValidTimeOrderDesc).ToList();
                    break;
                case PhoneItemOrder.CreateTimeAsc:
                    phoneList = RawVMList.OrderBy(x => x.Phone.CreateTimeOrderAsc).ToList();
                    break;
                case PhoneItemOrder.CreateTimeDesc:
                    phoneList = RawVMList.OrderBy(x => x.Phone.CreateTimeOrderDesc).ToList();
                    break;
                default:
                    // The default keeps the existing list object without copying it.
                    phoneList = RawVMList;
                    break;
            }

            RawVMList = phoneList;
            // PhoneList is an array snapshot of the newly ordered list.
            PhoneList = RawVMList.ToArray();
        }

        private void SortGroupUserCards()
        {
            foreach (MultiWinMonitorGroupViewModel model in PhoneGroupList)
            {
                // Groups with no cards are skipped and keep their null or empty value.
                if (model.UserCards == null || model.UserCards.Count == 0)
                    continue;

                List<PhoneItemViewModel> groupList;
                switch (phoneItemOrder)
                {
                    case PhoneItemOrder.NameAsc:
                        groupList = model.UserCards.OrderBy(x => x.Phone.DiskNameOrderAsc).ToList();
                        break;
                    case PhoneItemOrder.NameDesc:
                        groupList = model.UserCards.OrderBy(x => x.Phone.DiskNameOrderDesc).ToList();
                        break;
                    case PhoneItemOrder.TimeAsc:
                        groupList = model.UserCards.OrderBy(x => x.Phone.ValidTimeOrderAsc).ToList();
                        break;
                    case PhoneItemOrder.TimeDesc:
                        groupList = model.UserCards.OrderBy(x => x.Phone.ValidTimeOrderDesc).ToList();
                        break;
                    case PhoneItemOrder.CreateTimeAsc:
                        groupList = model.UserCards.OrderBy(x => x.Phone.CreateTimeOrderAsc).ToList();
                        break;
                    case PhoneItemOrder.CreateTimeDesc:
                        groupList = model.UserCards.OrderBy(x => x.Phone.CreateTimeOrderDesc).ToList();
                        break;
                    default:
                        groupList = model.UserCards.ToList();
                        break;
                }
                // A new collection replaces the old one instead of being reordered in place.
                model.UserCards = new(groupList);
            }
        }

        /// <summary>
        /// 自动刷新设备bug，再刷新设备排序方式
        /// </summary>
        void RefreshOrder()
        {
            // Applies the current order again without changing or saving the setting.
            SortRawPhoneList();
            SortGroupUserCards();

            ShowItems();
        }

        public void OpenSingleDevicePopup(CloudPhoneModel phone, MouseButtonEventArgs e)
        {
            // The popup is anchored to the element that raised the click.
            SingleDeviceTargetPopup = (FrameworkElement)e.Source;
            // If the id is not in the map, PopupViewModel keeps its previous value and the popup
            // still opens.
            if (phoneItemMap?.TryGetValue(phone.id, out var vm) == true)
            {
                PopupViewModel = vm.PhoneVM;
            }

            IsSingleDevicePopup = true;
            // Marking the event handled stops it from reaching other mouse handlers.
            e.Handled = true;
        }

        public async void OpenSingleDevicePopup(PhoneItemViewModel vm, MouseButtonEventArgs e)
        {
            // In batch mode a click is for selection, so this popup does not open.
            if (BatchModeChecked)
                return;

            SingleDeviceTargetPopup = (FrameworkElement)e.Source;
            PopupViewModel = vm;
            vm.IsSelected = true;

            // The popup opens after a 200 ms delay, following the selection highlight.
            await Task.Delay(200);
            IsSingleDevicePopup = true;
        }

        public void PhoneCopyID(PhoneItemViewModel vm)
        {
            IsSingleDevicePopup = false;
            // The resource id is copied, not the internal id.
            Clipboard.SetDataObject($"{vm.Phone.resourceId}");
            VToastBox.ShowSuccess("复制成功");
        }

        public async void PhoneRestart(PhoneItemViewModel vm)
        {
            IsSingleDevicePopup = false;
            // Checks run in order: active sync, business status 11 and resource status 1 each stop
            // the restart with their own toast before any dialog appears.
            if (SyncOperateSelected)
            {
                VToastViewModel.Show("同步中，请关闭同步后在操作", null, null, 14, 2000);
                return;
            }
            if (vm.Phone.businessStatus == 11)
            {
                VToastViewModel.Show("数据迁移中，请稍后再试", null, null, 14, 2000);
                return;
            }
            if (vm.Phone.resourceStatus == 1)
            {
                // The end time is split on spaces and its first two parts are joined in the toast.
                var parts = vm.Phone.maintenanceEndTime.Split(' ');
                VToastViewModel.Show($"设备维护中，预计{parts[0]}{parts[1]}维护结束", null, null, 14, 2000);
                return;
            }
            bool? next = VMessageDialogViewModel.ShowDialog("重启设备", "重启设备预计需要1-3分钟，是否开始重启？");
            // Both a cancel (false) and a closed dialog (null) abort.
            if (next != true)
                return;

            var api = await VLogic.Reboot([vm.Phone.id]);
            if (api is { success: true })
            {
                VToastBox.ShowSuccess("重启成功");
                if (phoneItemMap is not null && phoneItemMap.TryGetValue(vm.Phone.id, out var item))
                {
                    // The card is put in its waiting state at once, with status 8 and an empty sn,
                    // rather than waiting for the next poll.
                    item.PhoneVM.IsWaiting = true;
                    item.PhoneVM.WaitText = "设备重启中\n预计需要1-3分钟";
                    item.PhoneVM.Phone.businessStatus = 8;
                    item.PhoneVM.Phone.sn = "";
                    // After 60 seconds the card is reset and refreshed, unless other code has
                    // already set status 0 and cleared the waiting flag in the meantime.
                    await Task.Delay(60000);
                    if (item.PhoneVM.Phone.businessStatus == 0 && !item.PhoneVM.IsWaiting)
                        return;

                    item.PhoneVM.Phone.businessStatus = 0;
                    item.PhoneVM.IsWaiting = false;
                    await item.Refresh(false);
                }
            }
            else
            {
                // Status 10001 gets its own message with the code; any other failure shows the
                // server message or a default text.
                if (api?.status == 10001)
                {
                    VToastBox.ShowError($"该设备暂不支持当前操作{api.status}");
                    return;
                }
                VToastBox.ShowError(api?.msg ?? "重启失败");
            }
        }

        public void PhoneOpen(PhoneItemViewModel vm, MouseButtonEventArgs e)
        {
            IsSingleDevicePopup = false;
            // An already open window is restored if minimised, or shown otherwise, and then
            // activated on its own dispatcher; no new stream window is opened.
            if (V.OpenedWindows.TryGetValue(vm.Phone.id, out var win))
            {
                win.Dispatcher.Invoke(() =>
                {
                    if (win.WindowState == WindowState.Minimized)
                    {
                        win.WindowState = WindowState.Normal;
                    }
                    else
                    {
                        win.Show();
                    }
                    win.Activate();
                });
                return;
            }

            if (phoneItemMap == null || !phoneItemMap.TryGetValue(vm.Phone.id, out var item))
            {
                return;
            }

            // A card taking part in sync is made the main sync target instead of opening its own
            // stream window.
            if (item.IsSynchronize)
            {
                SetMainSyncOp(item.Monitor, true);
                return;
            }
            item.Monitor.ClickOpenStreamWindow(e);
        }

        public void PhoneDoubleClickOpen(PhoneItemViewModel vm, MouseButtonEventArgs e)
        {
            // Single clicks are ignored; only the second click of a double click opens the device.
            if (e.ClickCount < 2)
                return;

            PhoneOpen(vm, e);
        }

        public void PhoneUpdateName(PhoneItemViewModel vm)
        {
            IsSingleDevicePopup = false;
            // Only cards whose authPhone is "0" can be renamed; others get a toast and no dialog.
            if (vm.Phone.authPhone != "0")
            {
                VToastViewModel.Show("获取的云机不能修改名称", null, null, 14, 2000);
                return;
            }
            var viewmodel = new UpdateDiskNameViewModel
            {
                Item = vm,
                DiskName = vm.Phone.diskName
            };
            var r = VDialogPageView.ShowDialog(new UpdateDiskNameView(viewmodel));
            if (r == true)
            {
                // On a confirmed dialog, the name now held in vm.Phone is copied to both the
                // display name and the model of the mapped card before the names are reloaded.
                if (phoneItemMap != null && phoneItemMap.TryGetValue(vm.Phone.id, out var item))
                {
                    item.PhoneVM.DiskName = item.PhoneVM.Phone.diskName = vm.Phone.diskName;
                }

                ReGetPhoneName();
            }
        }

        public async void PhoneChangeDevice(PhoneItemViewModel vm)
        {
            IsSingleDevicePopup = false;
            bool? next = VMessageDialogViewModel.ShowDialog("更换设备", "更换设备将会清理该云手机的所有数据，并更换IP\n地址");
            if (next != true)
                return;

            // An open window for this device is closed before the change request is sent.
            if (V.OpenedWindows.TryGetValue(vm.Phone.id, out var win))
                win.Dispatcher?.Invoke(win.Close);

            var param = new { id = vm.Phone.id, model = "", socialPlatform = "", applicationModel = "" };
            var rep = await Http.PostAsync(ApiUri.ChangePhone, param.Json(), V.AuthorizationHeader);
            var api = rep.Json<ApiResult>();
            if (api?.IsSuccess == true)
            {
                VToastBox.ShowSuccess("更换成功");
                // After success the code waits one second, then fetches the device again and
                // updates the view from the fresh model.
                await Task.Delay(1000);
                if (phoneItemMap != null && phoneItemMap.TryGetValue(vm.Phone.id, out var item))
                {
                    var getModelApi = await VLogic.GetPhoneObj(vm.Phone.id);
                    if (getModelApi?.IsSuccess == true)
                    {
                        var model = getModelApi.As();
                        if (model != null)
                        {
                            // The stored mount row for this id is deleted so old data is not
                            // reused for the changed device.
                            await VSQLite.ExecuteNonQueryAsync($"delete from cloud_phone_mount2 where id='{model.id}'");
                            vm.Refresh(model);
                            // The two status buttons show only for business status 11 and 12.
                            item.BusinessStatus11Button = model.businessStatus == 11 ? Visibility.Visible : Visibility.Collapsed;
                            item.BusinessStatus12Button = model.businessStatus == 12 ? Visibility.Visible : Visibility.Collapsed;
                        }
                        // An existing media stream client for the card is disposed and removed, so
                        // the refresh below does not reuse it.
                        if (PaaSMediaStream.Clients.TryGetValue(item.PhoneVM.Phone.userCardId, out var client))
                        {
                            client.Dispose();
                            item.MediaStreamClient = null;
                            PaaSMediaStream.Clients.TryRemove(item.PhoneVM.Phone.userCardId, out _);
                        }
                        await item.Refresh(false);
                    }
                }
            }
            else
            {
                if (api?.status == 10001)
                {
                    VToastBox.ShowError($"该设备暂不支持当前操作{api.status}");
                    return;
                }
                VToastBox.ShowError(api?.msg ?? "更换失败");
            }
        }

        public void PhoneAuthDevice(PhoneItemViewModel vm)
        {
            IsSingleDevicePopup = false;
            // The auth page is given this device's id as its default before the app navigates
            // there.
            Pages.CloudPhone.Auth.DefaultId = vm.Phone.id;
            V.MainWindow.VM.ToDeviceAuth();
        }

        public void PhoneInstallApk(PhoneItemViewModel vm)
        {
            IsSingleDevicePopup = false;
            // Opens the batch file-push dialog for just this one card, passing its id and resource
            // id.
            var view = new BatchFilePushView(new()
            {
                FileType = 1,
                CardIds = [vm.Phone.id],
                CardResourceIds = [vm.Phone.resourceId]
            });
            VDialogPageView.ShowDialog(view);
        }
    }
}
