/*
 * Shows the residue review window modally and returns the selection only after the Confirm button
 * sets a true dialog result. Closing the window any other way returns null.
 */
using System.Windows;
using JaldeZo.Services.Uninstaller;

namespace JaldeZo.Ui.Uninstall;

/// <summary>Ventana de revisión de residuos construida con <see cref="PurgeDialogBuilder"/>.</summary>
public sealed class WpfPurgeSelectionPrompt : IPurgeSelectionPrompt
{
    /// <inheritdoc />
    public ResidualSelection? Prompt(PurgePlan plan, string quarantineRoot)
    {
        PurgeDialogView view = PurgeDialogBuilder.Build(plan, quarantineRoot);
        view.Confirm.Click += (_, _) => view.Window.DialogResult = true;
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
            view.Window.Owner = owner;
        return view.Window.ShowDialog() == true ? view.GetSelection() : null;
    }
}
