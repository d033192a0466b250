namespace JaldeZo.Ui.ZeroMode;

/// <summary>A titled block of lines shown on the modal's results page. Pure presentation
/// data, built from the report here.</summary>
public sealed record ZeroModeReportSection(string Title, IReadOnlyList<string> Lines, bool IsExpanded);

/// <summary>
/// One program in the report: the WHOLE program, with its instances folded together. Opening
/// Chrome 12 times yields 12 processes but a single line here.
/// </summary>
/// <param name="Category">The program's class, so the report can sort it properly.</param>
public sealed record ZeroModeReportProgram(string Name, string Path, ZeroModeOutcome Outcome,
    string Reason, int ProcessCount, ZeroModeCategory Category = ZeroModeCategory.UserProgram);

/// <summary>
/// What came back from a zero-mode run, already reduced to one line per PROGRAM rather than
/// one per process. The modal renders this directly.
/// </summary>
public sealed class ZeroModeReport
{
    /// <summary>How many names a joined list shows before the rest are only counted.</summary>
    private const int MaxNames = 12;

    public ZeroModeReport(IReadOnlyList<ZeroModeProcessResult> results, bool wasCancelled)
    {
        Results = results ?? throw new ArgumentNullException(nameof(results));
        WasCancelled = wasCancelled;
        // Programs are ordered by name, ignoring case, so the sections list them alphabetically
        // regardless of the order of the results.
        Programs = results
            .GroupBy(r => r.Process.AppGroupKey)
            .Select(Summarize)
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Every individual process result, for callers that want the raw detail.</summary>
    public IReadOnlyList<ZeroModeProcessResult> Results { get; }

    public bool WasCancelled { get; }

    /// <summary>One entry per program, instances folded together. This is the unit the
    /// report talks about — "Se cerraron N apps" means N programs, not N processes.</summary>
    public IReadOnlyList<ZeroModeReportProgram> Programs { get; }

    public IReadOnlyList<ZeroModeProcessResult> Closed => Of(ZeroModeOutcome.Closed);

    public IReadOnlyList<ZeroModeProcessResult> Forced => Of(ZeroModeOutcome.ForcedClosed);

    public IReadOnlyList<ZeroModeProcessResult> Kept => Of(ZeroModeOutcome.Protected);

    public IReadOnlyList<ZeroModeProcessResult> NotClosed =>
        Of(ZeroModeOutcome.StillOpen, ZeroModeOutcome.NotResponding,
            ZeroModeOutcome.Failed, ZeroModeOutcome.NotAttempted);

    /// <summary>The one-line headline of the run.</summary>
    public string Summary => BuildSummary();

    /// <summary>The result rows arranged as titled blocks, already composed. The modal's
    /// presentational layers render these instead of re-deriving them; every line is built
    /// from the report here.</summary>
    public IReadOnlyList<ZeroModeReportSection> Sections => BuildSections();

    /// <summary>Any outcome that left the program running.</summary>
    private static bool IsOpen(ZeroModeOutcome o) => o is
        ZeroModeOutcome.StillOpen or ZeroModeOutcome.NotResponding or
        ZeroModeOutcome.Failed or ZeroModeOutcome.NotAttempted;

    /// <summary>Your own programs and their knowable parts.</summary>
    private static bool IsUserApp(ZeroModeCategory c) => c is
        ZeroModeCategory.UserProgram or ZeroModeCategory.GameLauncher or
        ZeroModeCategory.GameRunning or ZeroModeCategory.CloudSync or
        ZeroModeCategory.InstallerUpdater;

    /// <summary>Core pieces of Windows, security software and this tool itself.</summary>
    private static bool IsEssential(ZeroModeCategory c) => c is
        ZeroModeCategory.WindowsCritical or ZeroModeCategory.Security or ZeroModeCategory.Own;

    private IEnumerable<ZeroModeReportProgram> OpenUserApps =>
        Programs.Where(p => IsOpen(p.Outcome) && IsUserApp(p.Category));

    private IReadOnlyList<ZeroModeReportSection> BuildSections()
    {
        var sections = new List<ZeroModeReportSection>();

        var apps = OpenUserApps.ToList();
        if (apps.Count > 0)
        {
            sections.Add(new ZeroModeReportSection(
                $"Siguen abiertos, solo apps tuyas ({apps.Count})",
                apps.Select(p => $"{p.Name}: {p.Reason}").ToList(),
                IsExpanded: true));
        }

        var closed = Programs
            .Where(p => p.Outcome is ZeroModeOutcome.Closed or ZeroModeOutcome.ForcedClosed)
            .ToList();
        if (closed.Count > 0)
        {
            sections.Add(new ZeroModeReportSection(
                $"Se cerraron ({closed.Count})",
                new[]
                {
                    Join(closed.Select(p => p.Outcome == ZeroModeOutcome.ForcedClosed
                        ? $"{p.Name} (a la fuerza)" : p.Name).ToList())
                },
                IsExpanded: true));
        }

        AddKept(sections);
        return sections;
    }

    /// <summary>
    /// Everything the apply deliberately left running, reworded into short lines a person
    /// reads without asking what the jargon means.
    /// </summary>
    private void AddKept(List<ZeroModeReportSection> sections)
    {
        var kept = Programs.Where(p => p.Outcome == ZeroModeOutcome.Protected).ToList();
        var apps = kept.Where(p => IsUserApp(p.Category)).ToList();
        // Programs that are neither user apps nor essentials are listed by name here; essentials
        // are kept out so they are not counted twice.
        var other = kept.Where(p => !IsUserApp(p.Category) && !IsEssential(p.Category)).ToList();
        // This counts processes rather than programs, and it reads Results, so essential processes
        // appear only as a number, never by name. The same essentials are left out of both lists
        // above.
        int pidOnly = Results.Count(r => r.Outcome == ZeroModeOutcome.Protected
            && IsEssential(r.Process.Category));

        var lines = new List<string>();
        if (apps.Count > 0)
            lines.Add("Tus apps conservadas: " + Join(apps.Select(p => p.Name).ToList()));
        if (other.Count > 0)
            lines.Add("VPN y componentes del sistema: " + Join(other.Select(p => p.Name).ToList()));
        if (pidOnly > 0)
            lines.Add($"Esenciales de Windows y seguridad: {pidOnly} {(pidOnly == 1 ? "proceso" : "procesos")} (no se tocan).");
        // With nothing kept, no section is added at all, rather than an empty one.
        if (lines.Count == 0)
            return;

        // The count in the title covers only the user apps, so with none of them the title names
        // the other groups instead of showing a zero.
        string title = apps.Count > 0 ? $"Conservadas ({apps.Count})" : "Conservadas (solo esenciales y componentes)";
        // The kept section starts collapsed, unlike the still-open and closed sections above it.
        sections.Add(new ZeroModeReportSection(title, lines, IsExpanded: false));
    }

    /// <summary>
    /// Caps a list at MaxNames names: with 15 names the line shows 12 and ends with " y 3 más".
    /// </summary>
    private static string Join(IReadOnlyList<string> names) =>
        names.Count > MaxNames
            ? string.Join(", ", names.Take(MaxNames)) + $" y {names.Count - MaxNames} más"
            : string.Join(", ", names);

    /// <summary>
    /// Each call builds a new list, so Closed, Forced, Kept and NotClosed are recomputed on every
    /// read and report per process, not per program.
    /// </summary>
    private IReadOnlyList<ZeroModeProcessResult> Of(params ZeroModeOutcome[] outcomes) =>
        Results.Where(r => outcomes.Contains(r.Outcome)).ToList();

    /// <summary>
    /// One group per program. The outcome reported is the most serious one in it.
    /// </summary>
    private static ZeroModeReportProgram Summarize(IGrouping<string, ZeroModeProcessResult> group)
    {
        // Groups come from GroupBy, so they are never empty and First cannot throw. On a tie,
        // OrderByDescending is stable, so the earliest result in the group supplies the name, path
        // and reason.
        var worst = group.OrderByDescending(r => Severity(r.Outcome)).First();
        return new ZeroModeReportProgram(
            worst.Process.DisplayAppName,
            worst.Process.Process.ExecutablePath,
            worst.Outcome,
            worst.Reason,
            group.Count(),
            group.FirstOrDefault(r => r.Process.ProgramKey == group.Key)?.Process.Category
                ?? worst.Process.Category);
    }

    /// <summary>
    /// Ranks outcomes so the line for a program reports its most serious instance: a single failed
    /// instance outweighs eleven clean closes. Any outcome not listed, Protected included, ranks 0,
    /// so a group's outcome is Protected only when no instance has a listed outcome.
    /// </summary>
    private static int Severity(ZeroModeOutcome o) => o switch
    {
        ZeroModeOutcome.Failed => 6,
        ZeroModeOutcome.NotResponding => 5,
        ZeroModeOutcome.StillOpen => 4,
        ZeroModeOutcome.NotAttempted => 3,
        ZeroModeOutcome.ForcedClosed => 2,
        ZeroModeOutcome.Closed => 1,
        _ => 0,
    };

    /// <summary>
    /// The headline. Deliberately specific: "3 closed, 1 still open, 2 kept" tells the person
    /// both what changed AND what is left for THEM to deal with.
    /// </summary>
    private string BuildSummary()
    {
        // An empty result list means no programs at all, which gets its own headline; a
        // cancellation with no results still reaches this line.
        if (Programs.Count == 0)
            return "No había nada que cerrar.";

        // Closed and forced are counted per program, so "Se cerraron N apps" means N programs. A
        // program counts as forced only when its worst instance was forced.
        int closed = Programs.Count(p => p.Outcome is ZeroModeOutcome.Closed or ZeroModeOutcome.ForcedClosed);
        int forced = Programs.Count(p => p.Outcome == ZeroModeOutcome.ForcedClosed);
        // Open programs are counted only when they are user apps, so an essential left running
        // never shows up as "still open".
        int stillOpen = OpenUserApps.Count();
        int kept = Programs.Count(p => p.Outcome == ZeroModeOutcome.Protected && IsUserApp(p.Category));

        var parts = new List<string>();
        if (closed > 0)
            parts.Add((closed == 1 ? "Se cerró 1 app" : $"Se cerraron {closed} apps")
                + (forced > 0 ? $" ({forced} a la fuerza)." : "."));
        if (stillOpen > 0)
            parts.Add(stillOpen == 1
                ? "1 sigue abierta."
                : $"{stillOpen} siguen abiertas.");
        if (kept > 0)
            parts.Add(kept == 1 ? "Se conservó 1." : $"Se conservaron {kept}.");
        if (WasCancelled)
            parts.Add("Se canceló antes de terminar.");

        // Parts can be empty even though programs exist, for example when every program was an
        // essential that was left running, or a non-app component was kept.
        if (parts.Count == 0)
            return "Solo quedaron abiertas las esenciales de Windows.";

        return string.Join(" ", parts);
    }
}
