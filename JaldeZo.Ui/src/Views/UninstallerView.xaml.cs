/*
 * Code-behind that hands data-grid column sorting to the uninstaller view model and shows the
 * model's sort state as column header arrows. Clicking a header calls SortBy with that column's
 * sort path. When the model reports a change to SortMember or SortDescending, every column's
 * SortDirection is recomputed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui.Views;

public partial class UninstallerView : UserControl
{
    public UninstallerView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private UninstallerViewModel? ViewModel => DataContext as UninstallerViewModel;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing from the old model stops a replaced model from still driving arrow updates
        // on this view.
        if (e.OldValue is INotifyPropertyChanged oldModel)
        {
            oldModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is INotifyPropertyChanged newModel)
        {
            newModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(UninstallerViewModel.SortMember) or nameof(UninstallerViewModel.SortDescending))
        {
            ApplySortGlyphs();
        }
    }

    private void GridApps_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled cancels the grid's built-in sort, so the view model decides
        // the order.
        e.Handled = true;
        ViewModel?.SortBy(e.Column.SortMemberPath);
    }

    private void ApplySortGlyphs()
    {
        var vm = ViewModel;
        foreach (var column in GridApps.Columns)
        {
            var isSorted = vm?.SortMember is { } member && column.SortMemberPath == member;
            column.SortDirection = isSorted
                ? (vm!.SortDescending
                    ? System.ComponentModel.ListSortDirection.Descending
                    : System.ComponentModel.ListSortDirection.Ascending)
                : null;
        }
    }
}
