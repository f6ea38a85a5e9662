/*
 * Raises ActivitySelected with the activity chosen in its picker view model, or Cancelled, from
 * its two click handlers.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalneTro.ViewModels;

namespace JalneTro.Views
{
    public partial class StravaActivityPicker : UserControl
    {
        public StravaActivityPicker()
        {
            InitializeComponent();
        }

        public event EventHandler<StravaActivitySelectedEventArgs>? ActivitySelected;
        public event EventHandler? Cancelled;


        private void Import_Click(object? sender, RoutedEventArgs e)
        {
            // Import does nothing unless the DataContext is the picker view model and an activity
            // is selected, so ActivitySelected never carries a null activity.
            if (DataContext is not StravaActivityPickerViewModel vm || vm.SelectedActivity is null) return;
            ActivitySelected?.Invoke(this, new StravaActivitySelectedEventArgs(vm.SelectedActivity));
        }
        private void Cancel_Click(object? sender, RoutedEventArgs e) => Cancelled?.Invoke(this, EventArgs.Empty);
    }
}
