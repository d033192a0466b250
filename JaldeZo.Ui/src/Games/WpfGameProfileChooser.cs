using System.Windows;
using System.Windows.Controls;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Views;

namespace JaldeZo.Ui.Games;

/// <summary>
/// Abre el preview de perfil de juego como diálogo modal y devuelve los ajustes que el
/// usuario deja marcados, o <c>null</c> si cancela.
/// </summary>
public sealed class WpfGameProfileChooser : IGameProfileChooser
{
    public IReadOnlyList<string>? Choose(GameProfilePreview preview)
    {
        var vm = new GameProfileChooserViewModel(preview);

        // Owner is null when there is no application or main window. The dialog then shows
        // unowned, and CenterOwner cannot centre it on a parent.
        var window = new Window
        {
            Title = preview.Title,
            Content = new GameProfilePreviewView { DataContext = vm },
            Width = 780,
            Height = 680,
            MinWidth = 560,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current?.MainWindow,
        };
        // Resource references follow theme changes and avoid a fixed brush. If the keys are
        // missing, the properties keep their defaults.
        window.SetResourceReference(Control.BackgroundProperty, "Brush.Bg.Canvas");
        window.SetResourceReference(Control.ForegroundProperty, "Brush.Text.Primary");

        // Stays false when the user closes the window any other way than Apply or Cancel, so that
        // case counts as a cancel.
        bool confirmed = false;
        vm.CloseRequested += ok =>
        {
            confirmed = ok;
            window.Close();
        };

        // Blocks until the window closes, so the result is read only after the dialog ends.
        window.ShowDialog();

        // null means cancelled. An empty list never comes back, because Apply needs at least one
        // mark.
        return confirmed ? vm.SelectedIds : null;
    }
}
