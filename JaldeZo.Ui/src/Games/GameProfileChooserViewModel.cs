/*
 * Backs the modal game-profile preview. Each GameProfileChoice is wrapped in a selectable item,
 * and the chooser keeps a count of the selected items in step. Every IsSelected change triggers
 * Refresh, which recounts, raises notifications for the summary properties and updates Apply's
 * CanExecute. The commands either rewrite all selections or raise CloseRequested, with true for
 * Apply and false for Cancel, after which the caller reads SelectedIds.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.Games;

/// <summary>Un ajuste marcable del preview de perfil de juego.</summary>
public sealed class GameProfileChoiceViewModel : ObservableObject
{
    private bool _isSelected;

    public GameProfileChoiceViewModel(GameProfileChoice choice)
    {
        Choice = choice ?? throw new ArgumentNullException(nameof(choice));
        // The initial state comes from the choice's default and raises no notification; the
        // chooser's first Refresh picks it up.
        _isSelected = choice.SelectedByDefault;
    }

    public GameProfileChoice Choice { get; }

    public string Id => Choice.Id;

    public string Title => Choice.Title;

    public string Description => Choice.Description;

    public string CurrentValue => Choice.CurrentValue;

    public string NewValue => Choice.NewValue;

    public string DoubtReason => Choice.DoubtReason;

    public string WhatCanBreak => Choice.WhatCanBreak;

    public string RevertNote => Choice.RevertNote;

    /// <summary>
    /// IsDoubtful only picks the label; a doubtful item still starts selected if SelectedByDefault
    /// says so.
    /// </summary>
    public string StateLabel => Choice.IsDoubtful
        ? "Dudoso: beneficio no demostrado"
        : "Recomendado";

    public bool IsSelected
    {
        get => _isSelected;
        // SetProperty raises PropertyChanged only when the value actually changes, so assigning
        // the same value does not trigger the chooser's Refresh.
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// Estado del preview de perfil de juego. Presenta los ajustes (recomendado / dudoso,
/// marcado por defecto según <c>SelectedByDefault</c>) y expone <c>SelectedIds</c> tras el
/// cierre. El usuario decide; la vista nunca escribe nada.
/// </summary>
public sealed class GameProfileChooserViewModel : ObservableObject
{
    private int _selectedCount;

    public GameProfileChooserViewModel(GameProfilePreview preview)
    {
        Preview = preview ?? throw new ArgumentNullException(nameof(preview));
        Items = new ReadOnlyCollection<GameProfileChoiceViewModel>(
            preview.Choices.Select(c => new GameProfileChoiceViewModel(c)).ToList());

        foreach (GameProfileChoiceViewModel item in Items)
        {
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(GameProfileChoiceViewModel.IsSelected)) Refresh();
            };
        }

        // SetAll assigns the items one by one, so each change fires its own Refresh. With five
        // items selected, SelectNone recounts five times and ends at 0 with Apply disabled.
        SelectNoneCommand = new RelayCommand(() => SetAll(_ => false));
        SelectDefaultsCommand = new RelayCommand(() => SetAll(i => i.Choice.SelectedByDefault));
        ApplyCommand = new RelayCommand(() => Close(confirmed: true), () => CanApply);
        CancelCommand = new RelayCommand(() => Close(confirmed: false));

        // Sets the initial count. Example: 2 of 5 choices selected by default gives SummaryText "2
        // de 5 ajustes marcados" and CanApply true.
        Refresh();
    }

    /// <summary>Petición para que la ventana cierre y devuelva el resultado.</summary>
    public event Action<bool>? CloseRequested;

    public GameProfilePreview Preview { get; }

    public string Title => Preview.Title;

    public string Intro => Preview.Intro;

    public string RevertWarning => Preview.RevertWarning;

    public IReadOnlyList<GameProfileChoiceViewModel> Items { get; }

    public IRelayCommand SelectNoneCommand { get; }

    public IRelayCommand SelectDefaultsCommand { get; }

    public IRelayCommand ApplyCommand { get; }

    public IRelayCommand CancelCommand { get; }

    /// <summary>Identificadores marcados; lo que la vista devuelve al servicio.</summary>
    public IReadOnlyList<string> SelectedIds =>
        Items.Where(i => i.IsSelected).Select(i => i.Id).ToList();

    public int SelectedCount => _selectedCount;

    public bool CanApply => _selectedCount > 0;

    public string SummaryText => $"{_selectedCount} de {Items.Count} ajustes marcados";

    private void SetAll(Func<GameProfileChoiceViewModel, bool> value)
    {
        foreach (GameProfileChoiceViewModel item in Items) item.IsSelected = value(item);
    }

    private void Refresh()
    {
        // Recounts everything instead of adjusting by one, so the count stays right whichever
        // items changed.
        _selectedCount = Items.Count(i => i.IsSelected);
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(SelectedIds));
        // The null check matters only when Refresh runs before ApplyCommand is assigned in the
        // constructor.
        ApplyCommand?.NotifyCanExecuteChanged();
    }

    private void Close(bool confirmed) => CloseRequested?.Invoke(confirmed);
}
