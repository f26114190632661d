/*
 * Hosts the monitor grid and turns left-button gestures on MainGrid into either a selection box or
 * a click on a phone tile, only while SyncOperateAllEnabled is true. A press starts a pending
 * gesture and captures the mouse. Moving past the system drag threshold turns it into a drag that
 * enables batch mode and drives the view model's SelectionBox calls. Releasing ends the drag, or
 * clicks the pressed tile if no drag happened. Handlers are attached on Loaded and removed on
 * Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZalveLix.Foundation.Controls;
using ZalveLix.Foundation.Extensions;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone
{
    /// <summary>
    /// MultiWinMonitorView.xaml 的交互逻辑
    /// </summary>
    public partial class MultiWinMonitorView : UserControl
    {
        /// <summary>
        /// An element between the pressed source and its tile that carries this Tag blocks a
        /// gesture from starting there.
        /// </summary>
        private const string IgnoreSelectionGestureTag = "IgnoreSelectionGesture";
        /// <summary>
        /// The delegates are stored once so that RemoveHandler on Unloaded receives the same
        /// instances AddHandler registered.
        /// </summary>
        private readonly MouseButtonEventHandler previewMouseDownHandler;
        private readonly MouseButtonEventHandler previewMouseUpHandler;
        private readonly MouseEventHandler previewMouseMoveHandler;
        private readonly MouseEventHandler mouseLeaveHandler;
        /// <summary>
        /// Located on Loaded; while either is null, ScrollToTop skips that step.
        /// </summary>
        private ScrollViewer? _ScrollViewer;
        private VVirtualizingWrapPanel? _VirtualizingPanel;
        /// <summary>
        /// True from an accepted press until release, leave or cancel; the move, up and leave
        /// handlers check it first.
        /// </summary>
        private bool selectionGesturePending;
        /// <summary>
        /// Set once movement passes the threshold; on release it decides between ending the box and
        /// clicking the origin tile.
        /// </summary>
        private bool selectionGestureDragging;
        /// <summary>
        /// Measured relative to SelectionCanvas; used for the threshold test and as the box's
        /// anchor.
        /// </summary>
        private Point selectionGestureStartPoint;
        /// <summary>
        /// Null when the press was outside any tile.
        /// </summary>
        private MachineMonitorItemView? selectionGestureOriginItem;

        public MultiWinMonitorViewModel? ViewModel { get; set; }

        public void ScrollToTop()
        {
            _VirtualizingPanel?.Reset();
            _ScrollViewer?.ScrollToTop();
        }

        public MultiWinMonitorView()
        {
            InitializeComponent();
            this.Loaded += MultiWinMonitorView_Loaded;
            this.Unloaded += MultiWinMonitorView_Unloaded;
            this.SizeChanged += MultiWinMonitorView_SizeChanged;
            previewMouseDownHandler = MainGrid_PreviewMouseDown;
            previewMouseUpHandler = MainGrid_PreviewMouseUp;
            previewMouseMoveHandler = MainGrid_PreviewMouseMove;
            mouseLeaveHandler = MainGrid_MouseLeave;
        }

        private void MainGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A null view model yields null, which fails the test just as false does.
            if (e.ChangedButton != MouseButton.Left || ViewModel?.SyncOperateAllEnabled != true)
            {
                return;
            }

            // Presses on scroll bars, buttons, tagged elements or a newly added tile are left to
            // normal handling.
            if (!(e.OriginalSource is DependencyObject originalSource)
                || !CanStartSelectionGesture(originalSource, out MachineMonitorItemView? originItem))
            {
                return;
            }

            // Clears any stale gesture and its selection box before a new one starts.
            CancelSelectionGesture();
            selectionGesturePending = true;
            selectionGestureStartPoint = e.GetPosition(SelectionCanvas);
            selectionGestureOriginItem = originItem;
            MainGrid.CaptureMouse();
            // Marking the press handled keeps it from reaching ordinary MouseDown handlers such as
            // the tile's own, so the click is replayed on release instead.
            e.Handled = true;
        }

        private void MainGrid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || !selectionGesturePending)
            {
                return;
            }

            e.Handled = true;
            Point mousePoint = e.GetPosition(SelectionCanvas);
            // Copied before ResetSelectionGestureState clears them.
            MachineMonitorItemView? originItem = selectionGestureOriginItem;
            bool wasDragging = selectionGestureDragging;

            if (wasDragging)
            {
                ViewModel?.SelectionBoxMouseUp(mousePoint, SelectionCanvas);
            }

            // Mouse capture is released before ExecutePrimaryClick runs.
            ResetSelectionGestureState();

            if (wasDragging)
            {
                return;
            }

            // A press and release that stays within the threshold clicks the pressed tile; outside
            // any tile it does nothing.
            if (originItem?.DataContext is MachineMonitorItemViewModel phoneItem)
            {
                phoneItem.ExecutePrimaryClick();
            }
        }

        private void MainGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!selectionGesturePending)
            {
                return;
            }

            // If the button is no longer down or sync mode was switched off mid-gesture, the
            // gesture is cancelled.
            if (e.LeftButton != MouseButtonState.Pressed || ViewModel?.SyncOperateAllEnabled != true)
            {
                CancelSelectionGesture();
                return;
            }

            Point mousePoint = e.GetPosition(SelectionCanvas);
            if (!selectionGestureDragging)
            {
                double xMove = Math.Abs(mousePoint.X - selectionGestureStartPoint.X);
                double yMove = Math.Abs(mousePoint.Y - selectionGestureStartPoint.Y);
                // Example: if both deltas are below their system thresholds, the gesture stays a
                // potential click; exceeding either one starts a drag.
                if (xMove < SystemParameters.MinimumHorizontalDragDistance
                    && yMove < SystemParameters.MinimumVerticalDragDistance)
                {
                    return;
                }

                // ViewModel is non-null here because the check above required
                // SyncOperateAllEnabled to be true. Batch mode is switched on only when it was
                // off.
                if (!ViewModel.BatchModeChecked)
                {
                    ViewModel.BatchModeChecked = true;
                    ViewModel.PhoneItemBatchModeFromDrag();
                }

                selectionGestureDragging = true;
                // The box is anchored at the original press, so it also covers the movement made
                // before the threshold was crossed.
                ViewModel.SelectionBoxMouseDown(selectionGestureStartPoint, SelectionCanvas);
            }

            ViewModel.SelectionBoxMouseMove(mousePoint, SelectionCanvas, _ScrollViewer);
            e.Handled = true;
        }

        private void MainGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!selectionGesturePending)
            {
                return;
            }

            // Leaving mid-gesture finishes a drag at the leave point, or drops a pending click
            // without clicking.
            if (selectionGestureDragging)
            {
                ViewModel?.SelectionBoxMouseUp(
                    e.GetPosition(SelectionCanvas),
                    SelectionCanvas);
            }
            else
            {
                ViewModel?.CancelSelectionBox(SelectionCanvas);
            }

            ResetSelectionGestureState();
        }

        private bool CanStartSelectionGesture(
            DependencyObject source,
            out MachineMonitorItemView? originItem)
        {
            // originItem is null when the press lies outside any tile.
            originItem = FindVisualAncestor<MachineMonitorItemView>(source);
            if (FindVisualAncestor<ScrollBar>(source) is not null
                || FindVisualAncestor<ButtonBase>(source) is not null)
            {
                return false;
            }

            // The ignore tag is searched from the source up to the tile, or up to the root when
            // there is no tile.
            DependencyObject? current = source;
            while (current is not null && !ReferenceEquals(current, originItem))
            {
                if (current is FrameworkElement element
                    && element.Tag is string tag
                    && tag == IgnoreSelectionGestureTag)
                {
                    return false;
                }

                current = GetParent(current);
            }

            // A tile whose model has IsNewAdded visible blocks the gesture; anything else passes.
            return originItem?.DataContext is not MachineMonitorItemViewModel phoneItem
                || phoneItem.IsNewAdded != Visibility.Visible;
        }

        private void CancelSelectionGesture()
        {
            ViewModel?.CancelSelectionBox(SelectionCanvas);
            ResetSelectionGestureState();
        }

        private void ResetSelectionGestureState()
        {
            selectionGesturePending = false;
            selectionGestureDragging = false;
            selectionGestureOriginItem = null;
            // Releases capture only if MainGrid holds it, leaving any other element's capture
            // alone.
            if (Mouse.Captured is not null && ReferenceEquals(Mouse.Captured, MainGrid))
            {
                Mouse.Capture(null);
            }
        }

        private static T? FindVisualAncestor<T>(DependencyObject? current)
            where T : DependencyObject
        {
            while (current is not null)
            {
                if (current is T ancestor)
                {
                    return ancestor;
                }

                current = GetParent(current);
            }

            return null;
        }

        private static DependencyObject? GetParent(DependencyObject child)
        {
            // VisualTreeHelper accepts only visuals, so other elements such as content elements
            // fall back to the logical tree.
            if (child is System.Windows.Media.Visual || child is System.Windows.Media.Media3D.Visual3D)
            {
                return System.Windows.Media.VisualTreeHelper.GetParent(child);
            }

            return System.Windows.LogicalTreeHelper.GetParent(child);
        }

        private void MultiWinMonitorView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void MultiWinMonitorView_Loaded(object sender, RoutedEventArgs e)
        {
            // Passing true as the last argument lets the grid also see events that tiles or
            // buttons have already handled.
            MainGrid.AddHandler(UIElement.PreviewMouseDownEvent, previewMouseDownHandler, true);
            MainGrid.AddHandler(UIElement.PreviewMouseUpEvent, previewMouseUpHandler, true);
            MainGrid.AddHandler(UIElement.PreviewMouseMoveEvent, previewMouseMoveHandler, true);
            MainGrid.AddHandler(UIElement.MouseLeaveEvent, mouseLeaveHandler, true);
            this._ScrollViewer = this.VItemsControl.FindVisualChild<ScrollViewer>();
            this._VirtualizingPanel = VItemsControl.FindVisualChild<VVirtualizingWrapPanel>();
            // DataContext is read only here; a later DataContext change does not update ViewModel.
            this.ViewModel = this.DataContext as MultiWinMonitorViewModel;
            if (ViewModel != null)
            {
                ViewModel.View = this;
            }
        }

        private void MultiWinMonitorView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancelling first releases capture and clears any selection box before the handlers
            // are removed.
            CancelSelectionGesture();
            MainGrid.RemoveHandler(UIElement.PreviewMouseDownEvent, previewMouseDownHandler);
            MainGrid.RemoveHandler(UIElement.PreviewMouseUpEvent, previewMouseUpHandler);
            MainGrid.RemoveHandler(UIElement.PreviewMouseMoveEvent, previewMouseMoveHandler);
            MainGrid.RemoveHandler(UIElement.MouseLeaveEvent, mouseLeaveHandler);
        }

        private void PhoneList_ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
        }

        private void SearchPhoneList_ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
        }

        private void Group_ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
        }
    }
}
