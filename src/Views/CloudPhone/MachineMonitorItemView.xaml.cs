/*
 * Keeps one monitor-item view model attached to this tile and runs its Loaded/Unloaded pair
 * exactly once per activation. The binding is checked again on load, DataContext change, resize
 * and mouse down, so a model swapped in through DataContext is activated and the old one
 * deactivated. lifecycleActive and the model's View back-reference are kept consistent by
 * BindViewModel and DeactivateCurrentViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Views.CloudPhone
{
    public partial class MachineMonitorItemView : UserControl
    {
        /// <summary>
        /// True only between a model's Loaded call and its matching Unloaded, so repeated rebinds
        /// of the same model never call Loaded twice.
        /// </summary>
        private bool lifecycleActive;

        public MachineMonitorItemViewModel? ViewModel { get; private set; }

        public MachineMonitorItemView()
        {
            InitializeComponent();
            Loaded += MachineMonitorItemView_Loaded;
            Unloaded += MachineMonitorItemView_Unloaded;
            DataContextChanged += MachineMonitorItemView_DataContextChanged;
            SizeChanged += MachineMonitorItemView_SizeChanged;
            MouseDown += MachineMonitorItemView_MouseDown;
        }

        private void MachineMonitorItemView_Loaded(object sender, RoutedEventArgs e)
        {
            BindViewModel(DataContext as MachineMonitorItemViewModel);
            // Sends an initial size notification after binding; ViewModel is null if DataContext
            // is not a monitor-item model.
            ViewModel?.SizeChanged();
        }

        private void MachineMonitorItemView_Unloaded(object sender, RoutedEventArgs e)
        {
            DeactivateCurrentViewModel();
            // Drops the reference after deactivation; the next Loaded rebinds it from DataContext.
            ViewModel = null;
        }

        private void MachineMonitorItemView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BindViewModel(e.NewValue as MachineMonitorItemViewModel);
        }

        private void BindViewModel(MachineMonitorItemViewModel? nextViewModel)
        {
            // A different model, or null, deactivates the old one first. The same model keeps its
            // state, so once it is active a repeat call does nothing.
            if (!ReferenceEquals(ViewModel, nextViewModel))
            {
                DeactivateCurrentViewModel();
                ViewModel = nextViewModel;
            }

            // Before the control is loaded this only stores the model, and the Loaded handler
            // activates it later.
            if (!IsLoaded || lifecycleActive || ViewModel is null)
            {
                return;
            }

            lifecycleActive = true;
            ViewModel.View = this;
            ViewModel.Loaded();
        }

        private void DeactivateCurrentViewModel()
        {
            MachineMonitorItemViewModel? currentViewModel = ViewModel;
            if (currentViewModel is null)
            {
                return;
            }

            if (lifecycleActive)
            {
                lifecycleActive = false;
                currentViewModel.Unloaded();
            }

            // Clears View only while it still points here, so another view that has since claimed
            // the model keeps its reference.
            if (ReferenceEquals(currentViewModel.View, this))
            {
                currentViewModel.View = null;
            }
        }

        private void MachineMonitorItemView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            MachineMonitorItemViewModel? resolvedViewModel = DataContext as MachineMonitorItemViewModel;
            // Rebinds first if DataContext holds a different model than the one bound, then
            // forwards the event to the model DataContext holds.
            if (!ReferenceEquals(ViewModel, resolvedViewModel))
            {
                BindViewModel(resolvedViewModel);
            }

            resolvedViewModel?.SizeChanged();
        }

        private void MachineMonitorItemView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MachineMonitorItemViewModel? resolvedViewModel = DataContext as MachineMonitorItemViewModel;
            if (!ReferenceEquals(ViewModel, resolvedViewModel))
            {
                BindViewModel(resolvedViewModel);
            }

            resolvedViewModel?.ClickOpenStreamWindow(e);
        }
    }
}
