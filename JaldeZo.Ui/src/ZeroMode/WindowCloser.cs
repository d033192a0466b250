using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Resultado de pedir un cierre amable por ventana. No es terminante: el programa
/// puede mostrar un diálogo ("¿guardar cambios?") y no cerrar, o bloquearse.
/// </summary>
public sealed record WindowCloseRequest(int WindowsFound, int WindowsAsked, bool AnyHung);

/// <summary>Cierre amable de las ventanas de nivel superior de un programa.</summary>
public interface IWindowCloser
{
    /// <summary>Pide a las ventanas del proceso que se cierren (WM_CLOSE; como un clic en la X).</summary>
    WindowCloseRequest RequestClose(int processId);
    bool HasTopLevelWindow(int processId);

    /// <summary>Igual que <see cref="HasTopLevelWindow"/>.</summary>
    public bool HasVisibleWindow(int processId) => HasTopLevelWindow(processId);
}

/// <summary>Reloj del sistema para el Modo Cierre Cero real.</summary>
public sealed class SystemZeroModeClock : IZeroModeClock
{
    public DateTime UtcNow => DateTime.UtcNow;
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}

/// <summary>
/// Cómo se hace el cierre.
/// </summary>
/// <param name="Wait">Tiempo que se espera a que el programa se cierre por su cuenta (y dé tiempo a preguntar por los cambios).</param>
/// <param name="Poll">Cada cuánto se comprueba si el proceso ha salido.</param>
public sealed record ZeroModeCloseOptions(TimeSpan Wait, TimeSpan Poll)
{
    public static ZeroModeCloseOptions Default { get; } = new(TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// Values outside the range are clamped, not rejected: Wait stays between 1 and 120 seconds and
    /// Poll between 10 ms and 5 s, so a zero or negative setting still gives a bounded wait and a
    /// poll that cannot spin.
    /// </summary>
    public ZeroModeCloseOptions Normalized() => new(
        Wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : Wait > TimeSpan.FromSeconds(120) ? TimeSpan.FromSeconds(120) : Wait,
        Poll < TimeSpan.FromMilliseconds(10) ? TimeSpan.FromMilliseconds(10) : Poll > TimeSpan.FromSeconds(5) ? TimeSpan.FromSeconds(5) : Poll);
}

/// <summary>
/// Lo que ve la persona antes de confirmar el cierre: qué se cierra y qué se queda.
/// Sin jerga. Pura.
/// </summary>
public sealed record ZeroModeReviewSummary(string ToClose, string Keep)
{
    private const int SummaryNames = 8;
    private const int ConfirmNames = 6;
    private const int FullListMax = 30;

    public static ZeroModeReviewSummary From(IReadOnlyList<ZeroModeProgram> programs)
    {
        ArgumentNullException.ThrowIfNull(programs);

        return new ZeroModeReviewSummary(
            BuildToClose(programs.Where(p => !p.IsProtected).ToList()),
            BuildKeep(programs.Where(p => p.IsProtected).ToList()));
    }

    private static string BuildToClose(IReadOnlyList<ZeroModeProgram> closing)
    {
        if (closing.Count == 0) return "No se cerrará nada: todo se queda abierto.";

        List<string> names = closing
            .OrderByDescending(p => p.ProcessCount).ThenBy(p => p.Label, StringComparer.OrdinalIgnoreCase)
            .Select(p => p.ProcessCount > 1 ? $"{p.Label} ({p.ProcessCount})" : p.Label)
            .ToList();

        // With more than eight names, the first eight are shown followed by the count left out;
        // for example, 11 names show eight and "y 3 más".
        string shown = names.Count <= SummaryNames
            ? string.Join(", ", names)
            : string.Join(", ", names.Take(SummaryNames)) + $" y {names.Count - SummaryNames} más";

        // The app count is the number of entries, while the process count adds up ProcessCount;
        // for example, 2 apps with 3 and 1 processes read "2 apps (4 procesos)".
        return $"Se cerrarán {closing.Count} {(closing.Count == 1 ? "app" : "apps")} ({closing.Sum(p => p.ProcessCount)} procesos): {shown}.";
    }

    private static string BuildKeep(IReadOnlyList<ZeroModeProgram> kept)
    {
        if (kept.Count == 0) return "No se queda nada abierto.";
        IEnumerable<string> parts = kept
            .GroupBy(GroupLabel)
            .OrderBy(g => g.Key == "Tus apps" ? 0 : 1).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(Describe);
        return "Se quedan abiertas: " + string.Join("; ", parts) + ".";
    }

    // "Tus apps" solo lo son los que son de usuario y se pueden cerrar.
    private static string GroupLabel(ZeroModeProgram p) =>
        p.IsUserApp && !p.IsLocked && p.Category == ZeroModeCategory.UserProgram
            ? "Tus apps"
            : ZeroModeText.CategoryLabel(p.Category);

    private static string Describe(IGrouping<string, ZeroModeProgram> g)
    {
        int procesos = g.Sum(p => p.ProcessCount);
        // System, own and security groups only show a total, because their names would mean
        // nothing to the person; other groups list up to eight distinct names.
        return g.Key is "Windows" or "JaldeZo" or "Seguridad"
            ? $"{g.Key}: {procesos} procesos"
            : g.Key + ": " + string.Join(", ", g.Select(p => p.Label).Distinct(StringComparer.OrdinalIgnoreCase).Take(SummaryNames));
    }

    /// <summary>Texto del diálogo de confirmación. Solo vienen los que se van a cerrar.</summary>
    public static string ConfirmText(IReadOnlyList<ZeroModeProgram> closing)
    {
        ArgumentNullException.ThrowIfNull(closing);

        // Names are sorted by name only and not deduplicated, so two entries with the same label
        // appear twice.
        List<string> names = closing.Select(p => p.Label).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        string shown = names.Count <= ConfirmNames
            ? string.Join(", ", names)
            : string.Join(", ", names.Take(ConfirmNames)) + $"… y {names.Count - ConfirmNames} más";

        string text = "Se cerrarán: " + shown + ". Guarda tu trabajo.";

        // Los que sí tienen ventana son los que pueden pedir guardar: lo decimos.
        List<string> windowed = closing.Where(p => p.HasWindow && p.Category == ZeroModeCategory.UserProgram)
            .Select(p => p.Label).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        if (windowed.Count > 0)
            text += "\n\nTienen una ventana abierta y pueden pedirte guardar: " + string.Join(", ", windowed) + ".";

        // The full list stops at thirty lines and then gives the rest as a count, so a long list
        // keeps the dialog a manageable size.
        text += "\n\nLista completa:\n" + string.Join("\n", names.Take(FullListMax).Select(n => "- " + n))
            + (names.Count > FullListMax ? $"\n- y {names.Count - FullListMax} más" : string.Empty);

        return text;
    }
}

/// <summary>Fila del inventario de la vista previa (palanca de protección y reparto).</summary>
public sealed class ZeroModeRowViewModel : ObservableObject
{
    private readonly Func<string, bool, bool> _setProtected;
    private readonly Action? _changed;
    private bool _isProtected;

    public ZeroModeRowViewModel(ZeroModeProgram program, Func<string, bool, bool> setProtected, Action? changed = null)
    {
        Program = program ?? throw new ArgumentNullException(nameof(program));
        _setProtected = setProtected ?? throw new ArgumentNullException(nameof(setProtected));
        _changed = changed;
        // The starting state is copied once from the program; later changes go through the setter
        // callback and are not read back from Program.
        _isProtected = program.IsProtected;
    }

    public ZeroModeProgram Program { get; }
    public string Key => Program.Key;
    public string Name => Program.Label;

    public string DisplayName => Name;
    public string Path => Program.Path;
    public string CategoryLabel => ZeroModeText.CategoryLabel(Program.Category);
    public string IconKey => ZeroModeText.CategoryIconKey(Program.Category);

    /// <summary>Motivo que da el inventario para este programa.</summary>
    public string Reason => Program.Reason;

    public int ProcessCount => Program.ProcessCount;
    public string Detail => $"{ProcessCount} {(ProcessCount == 1 ? "proceso" : "procesos")} · {MemoryText}";

    /// <summary>What's after the name: the category when the app is not a user program.</summary>
    public string Subtitle => Program.Category == ZeroModeCategory.UserProgram ? Detail : $"{CategoryLabel} · {Detail}";

    /// <summary>"Programa de usuario." is the default: don't say what goes without saying.</summary>
    public string ReasonText => Reason == "Programa de usuario." ? string.Empty : Reason;
    public string MemoryText => ZeroModeText.MemoryText(Program.MemoryBytes);
    public bool HasWindow => Program.HasWindow;
    public bool IsLocked => Program.IsLocked;

    /// <summary>Whether the checkbox is offered at all.</summary>
    public bool CanToggle => Program.CanChange;
    public bool ShouldClose { get => !IsProtected; set => IsProtected = !value; }
    /// <summary>Which of the two the row is in, with the words of <see cref="ZeroModeText.CloseConfirmation"/>.</summary>
    public string ChoiceText => ShouldClose ? "Cerrar" : "Mantener abierta";
    public bool IsDynamic => Program.IsDynamic;

    public bool IsProtected
    {
        get => _isProtected;
        set
        {
            if (value == _isProtected)
            {
                return;
            }

            // The field and the notifications change only after the setter callback returns true,
            // so the row never shows a protection state that the callback refused.
            if (_setProtected(Key, value))
            {
                SetProperty(ref _isProtected, value);
                OnPropertyChanged(nameof(ShouldClose));
                OnPropertyChanged(nameof(ChoiceText));
                _changed?.Invoke();
                return;
            }

            // The external setter refused the change, so the field keeps its old value; raising
            // both notifications anyway makes a bound checkbox snap back to the unchanged state
            // instead of showing the rejected click.
            OnPropertyChanged(nameof(IsProtected));
            OnPropertyChanged(nameof(ShouldClose));
        }
    }
}

/// <summary>Programa que insiste en seguir abierto (diálogo "superviviente").</summary>
public sealed class ZeroModeSurvivorViewModel : ObservableObject
{
    private bool _allowForce;
    private readonly Action _changed;

    public ZeroModeSurvivorViewModel(IReadOnlyList<ZeroModeProgram> programs, Action changed)
    {
        Programs = programs ?? throw new ArgumentNullException(nameof(programs));
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));

        // Could be several processes of the same program: one dialog for all of them.
        int processes = programs.Sum(p => p.ProcessCount);
        // With an empty list the name is an empty string, and the process sum is zero, so no count
        // is appended.
        string name = programs.Count > 0 ? programs[0].Label : string.Empty;
        // For example, two entries with 3 and 2 processes give "Label (5 procesos)"; a single
        // process shows only the label.
        Name = processes > 1 ? $"{name} ({processes} procesos)" : name;

        // Empty reasons are dropped and identical ones appear once, so several processes of the
        // same program do not repeat the same text.
        Reason = string.Join(" ", programs.Select(p => p.Reason).Where(r => r.Length > 0).Distinct());

        // Only force when none is locked and every category allows it.
        CanForce = programs.All(p => !p.IsLocked && ZeroModeForcer.CanForce(p.Category));
    }

    public IReadOnlyList<ZeroModeProgram> Programs { get; }
    /// <summary>
    /// When forcing is not allowed this is always empty, so a caller that forces by these keys gets
    /// nothing to act on even if AllowForce were somehow set.
    /// </summary>
    public IReadOnlyList<string> Keys => CanForce ? Programs.Select(p => p.Key).ToList() : Array.Empty<string>();
    public string Name { get; }
    public string Reason { get; }
    public bool CanForce { get; }
    public bool CannotForce => !CanForce;

    public bool AllowForce
    {
        get => _allowForce;
        set
        {
            // Turning forcing on is refused when the group cannot be forced; the notification
            // pushes the bound control back to false, while turning it off is always accepted.
            if (value && !CanForce)
            {
                OnPropertyChanged(nameof(AllowForce));
                return;
            }

            if (SetProperty(ref _allowForce, value))
            {
                _changed();
            }
        }
    }
}

/// <summary>Reabrir una aplicación de usuario tras el modo cero.</summary>
public sealed class ZeroModeReopenViewModel : ObservableObject
{
    private bool _isMarked;
    private readonly Action _changed;

    public ZeroModeReopenViewModel(ReopenCandidate candidate, Action changed)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        _isMarked = candidate.IsMarked;
    }

    public ReopenCandidate Candidate { get; }
    public string Name => Candidate.DisplayName;
    public string Path => Candidate.ExecutablePath;
    public string Reason => Candidate.Reason;
    public bool IsMarked { get => _isMarked; set { if (SetProperty(ref _isMarked, value)) _changed(); } }

    /// <summary>
    /// Returns a copy of the candidate with the current mark; Candidate itself keeps the value it
    /// was built with.
    /// </summary>
    public ReopenCandidate Current => Candidate with { IsMarked = _isMarked };
}
