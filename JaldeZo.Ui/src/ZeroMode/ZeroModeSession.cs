namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// The whole zero mode as a small state machine the page observes:
/// <c>Idle → Reviewing → Review → Closing → ForceDecision?→ Forcing → Report</c>.
/// One review and one report per run, orchestrated in a fixed phase order, and every
/// stage is reflected back (<see cref="Survivors"/> is recomputed from the recorded results).
/// </summary>
public sealed class ZeroModeSession
{
    private readonly IProcessSnapshotSource _source;
    private readonly ProcessClassifier _classifier;
    private readonly ZeroModeCloser _closer;
    private readonly ZeroModeForcer _forcer;
    private readonly IZeroModeSettingsStore _settings;
    private readonly ReopenProfile _reopen;

    private bool _advanced;
    private List<ZeroModeProgram> _programs = new();
    private Dictionary<string, bool> _selection = new();
    private List<ZeroModeProcessResult> _results = new();

    public ZeroModeSession(
        IProcessSnapshotSource source, ProcessClassifier classifier, ZeroModeCloser closer,
        ZeroModeForcer forcer, IZeroModeSettingsStore settings, ReopenProfile reopen)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
        _closer = closer ?? throw new ArgumentNullException(nameof(closer));
        _forcer = forcer ?? throw new ArgumentNullException(nameof(forcer));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _reopen = reopen ?? throw new ArgumentNullException(nameof(reopen));
    }

    public ZeroModeStage Stage { get; private set; }

    public ZeroModeReport? Report { get; private set; }

    public IReadOnlyList<ReopenCandidate> ReopenCandidates { get; private set; } = Array.Empty<ReopenCandidate>();

    /// <summary>
    /// Whether a deliberate “lo mantengo abierto” choice is remembered for next time (on by
    /// default). Switching it off never forgets previous choices.
    /// </summary>
    public bool RememberChoices { get; set; } = true;

    /// <summary>The user's programs, current selection resolved.</summary>
    public IReadOnlyList<ZeroModeProgram> Programs =>
        _programs.Select(p => p with { IsProtected = _selection[p.Key], CanChange = IsChangeable(p) }).ToList();

    /// <summary>
    /// Mostrar repuestos y del sistema. Off hides what cannot safely be offered to close;
    /// turning it off puts those programs back to "keep" so the simple path stays simple.
    /// </summary>
    public bool AdvancedMode
    {
        get => _advanced;
        set
        {
            _advanced = value;
            if (!value)
            {
                // Locked programs keep their selection; every other advanced-only program is set
                // back to keep when advanced mode turns off.
                foreach (var program in _programs.Where(p => p.RequiresAdvanced && !p.IsLocked))
                {
                    _selection[program.Key] = true;
                }
            }
        }
    }

    /// <summary>Advanced-only programs become selectable once the user says they understand.</summary>
    private bool IsChangeable(ZeroModeProgram p) => !p.IsLocked && (_advanced || !p.RequiresAdvanced);

    public IReadOnlyList<ZeroModeProgram> Survivors
    {
        get
        {
            // Open means the last recorded outcome was StillOpen, NotResponding or Failed; kept (Protected)
            // processes never count, so a program kept in full never survives here.
            var open = OpenPids();
            return Programs
                .Select(p =>
                {
                    var left = p.Processes.Where(c => open.Contains(c.Process.ProcessId)).ToList();
                    // Only a result whose process is still open can replace the program's reason,
                    // so a survivor shows why it stayed rather than its review-time reason.
                    var lastResult = _results.FirstOrDefault(r => open.Contains(r.Process.Process.ProcessId) && r.Process.ProgramKey == p.Key);
                    return p with { Processes = left, Reason = lastResult?.Reason ?? p.Reason };
                })
                .Where(p => p.Processes.Count > 0 && !p.IsLocked)
                .ToList();
        }
    }

    /// <summary>
    /// Capture and group the running programs. Not allowed while another operation runs.
    /// </summary>
    public async Task ReviewAsync(CancellationToken cancellationToken)
    {
        if (Stage is ZeroModeStage.Reviewing or ZeroModeStage.Closing or ZeroModeStage.Forcing)
        {
            throw new InvalidOperationException("Hay una operación en curso.");
        }

        Stage = ZeroModeStage.Reviewing;
        try
        {
            var snapshots = await _source.CaptureAsync(cancellationToken).ConfigureAwait(false);
            // With RememberChoices off, stored choices are ignored for this review but not
            // deleted.
            var classified = _classifier.Classify(snapshots,
                RememberChoices ? _settings.Load().ProtectionOverrides : new Dictionary<string, bool>());
            _programs = Group(classified);
            // Each new review starts the selection from the classifier's protection, discarding
            // earlier toggles and results.
            _selection = _programs.ToDictionary(p => p.Key, p => p.IsProtected);
            _results = new List<ZeroModeProcessResult>();
            Report = null;
            ReopenCandidates = Array.Empty<ReopenCandidate>();
            Stage = ZeroModeStage.Review;
        }
        catch
        {
            // A failed or cancelled capture leaves the session Idle, so a new review can start.
            Stage = ZeroModeStage.Idle;
            throw;
        }
    }

    /// <summary>
    /// Toggle one program's selection during review. The choice is remembered only on request
    /// and only for programs that accept a remembered choice.
    /// </summary>
    public bool SetProtected(string programKey, bool isProtected, bool remember = true)
    {
        if (Stage != ZeroModeStage.Review)
        {
            throw new InvalidOperationException("Solo se puede cambiar la selección durante la revisión.");
        }

        var program = _programs.FirstOrDefault(p => p.Key == programKey);
        // Marking a program to keep always succeeds for a known key; letting it close needs a
        // changeable program, so locked or hidden advanced programs cannot be released.
        if (program is null || !isProtected && !IsChangeable(program))
        {
            return false;
        }

        _selection[programKey] = isProtected;

        // Locked, dynamic, advanced-only and pid-keyed programs are never remembered, since their
        // key would not stand for the same program in a later session.
        if (remember && RememberChoices && !program.IsLocked && !program.IsDynamic &&
            !program.RequiresAdvanced && ZeroModeAppGrouper.AcceptsChoice(program.Category) &&
            !programKey.StartsWith("pid:", StringComparison.Ordinal))
        {
            var settings = _settings.Load();
            // The stored overrides are copied into a new dictionary so the loaded settings are not
            // changed in place.
            var overrides = settings.ProtectionOverrides.ToDictionary(k => k.Key, k => k.Value);
            overrides[programKey] = isProtected;
            // A failed save is ignored; the in-session selection has already changed.
            _settings.TrySave(settings with { ProtectionOverrides = overrides }, out _);
        }
        return true;
    }

    /// <summary>
    /// The "keep every visible window" lift: every changeable program with a visible window
    /// that is not yet kept is marked to stay open.
    /// </summary>
    public int KeepAllWithVisibleWindow()
    {
        // ToList fixes the candidate set before SetProtected changes the selection; the count is
        // the number of programs actually changed.
        return _programs.Where(p => IsChangeable(p) && !_selection[p.Key] && p.HasWindow).ToList()
            .Count(p => SetProtected(p.Key, true, remember: false));
    }

    /// <summary>The simple path back: only programs that cannot be changed or are dynamic stay kept.</summary>
    public int KeepOnlyEssentials()
    {
        // The same snapshot pattern, this time releasing every changeable kept program that is not
        // dynamic.
        return _programs.Where(p => IsChangeable(p) && _selection[p.Key] && !p.IsDynamic).ToList()
            .Count(p => SetProtected(p.Key, false, remember: false));
    }

    public bool ForgetRememberedChoices()
    {
        var settings = _settings.Load();
        // Clears the stored keep choices only; the current selection is left alone.
        return _settings.TrySave(settings with { ProtectionOverrides = new Dictionary<string, bool>() }, out _);
    }

    public void Reset()
    {
        if (Stage is ZeroModeStage.Reviewing or ZeroModeStage.Closing or ZeroModeStage.Forcing)
        {
            throw new InvalidOperationException("Hay una operación en curso.");
        }

        _programs = new List<ZeroModeProgram>();
        _selection = new Dictionary<string, bool>();
        _results = new List<ZeroModeProcessResult>();
        Report = null;
        ReopenCandidates = Array.Empty<ReopenCandidate>();
        Stage = ZeroModeStage.Idle;
    }

    private static List<ZeroModeProgram> Group(IReadOnlyList<ClassifiedProcess> classified)
    {
        return classified
            .GroupBy(c => c.AppGroupKey)
            .Select(g =>
            {
                // A group starts as kept only if the grouper judges the whole app protected.
                var appProtected = ZeroModeAppGrouper.IsAppProtected(g);
                // The group's own program entry names the group when present; otherwise the first
                // process stands in.
                var representative = g.FirstOrDefault(c => c.ProgramKey == g.Key) ?? g.First();
                return new ZeroModeProgram(
                    Key: g.Key,
                    Name: representative.Process.Name,
                    Path: representative.Process.ExecutablePath ?? string.Empty,
                    Category: representative.Category,
                    Reason: representative.Reason,
                    IsProtected: appProtected,
                    IsLocked: g.Any(c => c.IsLocked),
                    IsDynamic: g.Any(c => c.IsDynamic),
                    Processes: g.ToList(),
                    DisplayName: representative.DisplayAppName,
                    CanChange: true);
            })
            .OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Graceful pass over the programs not kept, bounded by the option set; never
    /// terminates here. Processes still open lead to the force decision.
    /// </summary>
    public async Task CloseGracefullyAsync(
        ZeroModeCloseOptions options, IProgress<ZeroModeProgress>? progress, CancellationToken cancellationToken)
    {
        Require(ZeroModeStage.Review, "Primero revisa los programas abiertos.");
        Stage = ZeroModeStage.Closing;
        try
        {
            var selected = Programs;
            var kept = selected.Where(p => p.IsProtected).SelectMany(p =>
                p.Processes.Select(c => new ZeroModeProcessResult(c, ZeroModeOutcome.Protected, KeptReason(p, c))))
                .ToList();
            // In a program to close, only processes IsAskedToClose accepts are sent, so locked,
            // security, anti-cheat and own processes inside it stay open and have no result.
            var toClose = selected.Where(p => !p.IsProtected).SelectMany(p =>
                p.Processes.Where(c => IsAskedToClose(p, c)).Select(c =>
                    c with { IsProtected = false })).ToList();

            var closed = await _closer.CloseAsync(toClose, options, progress, cancellationToken).ConfigureAwait(false);
            _results = kept.Concat(closed).ToList();

            // Cancellation or nothing left open skips the force decision and goes straight to the
            // report.
            if (cancellationToken.IsCancellationRequested || OpenPids().Count == 0)
            {
                BuildReport(cancelled: cancellationToken.IsCancellationRequested);
                return;
            }

            Stage = ZeroModeStage.ForceDecision;
        }
        catch
        {
            // Any failure during closing returns to Review so the selection can be changed and
            // closing retried.
            Stage = ZeroModeStage.Review;
            throw;
        }
    }

    /// <summary>
    /// Forced closing only after the graceful pass and an explicit decision. The caller decides
    /// which surviving programs the user agreed to force, one by one.
    /// </summary>
    public async Task ForceCloseAsync(
        IReadOnlyCollection<string> permittedProgramKeys,
        IProgress<ZeroModeProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(permittedProgramKeys);
        Require(ZeroModeStage.ForceDecision, "El cierre forzado solo se ofrece después del cierre cortés.");
        Stage = ZeroModeStage.Forcing;
        try
        {
            var permitted = new HashSet<string>(permittedProgramKeys, StringComparer.OrdinalIgnoreCase);
            // Keys match without regard to case, and only programs still open are forced even if
            // the caller permits more.
            var toForce = Survivors.Where(p => permitted.Contains(p.Key) && !p.IsLocked)
                .SelectMany(p => p.Processes.Select(c => c with { IsProtected = false })).ToList();

            var result = await _forcer.ForceAsync(toForce, progress, cancellationToken).ConfigureAwait(false);
            // ToDictionary throws on a duplicate process id, so the forcer must return at most one
            // result per process.
            var byPid = result.ToDictionary(r => r.Process.Process.ProcessId, r => r);
            // Forced results replace the graceful results for the same process id; every other
            // result, kept ones included, stays as it was.
            _results = _results.Select(r => byPid.TryGetValue(r.Process.Process.ProcessId, out var forced) ? forced : r).ToList();
            BuildReport(cancelled: cancellationToken.IsCancellationRequested);
        }
        catch
        {
            // A failure while forcing returns to the force decision, so the user can retry or
            // finish without forcing.
            Stage = ZeroModeStage.ForceDecision;
            throw;
        }
    }

    /// <summary>The user said no to forcing — the report is built from the results so far.</summary>
    public void FinishWithoutForcing()
    {
        Require(ZeroModeStage.ForceDecision, "No hay nada pendiente de decidir.");
        BuildReport(cancelled: false);
    }

    /// <summary>Re-launch the selected closed programs.</summary>
    public IReadOnlyList<ReopenResult> ReopenSelected(IEnumerable<ReopenCandidate> candidates)
    {
        return _reopen.Reopen(candidates);
    }

    /// <summary>
    /// When RememberChoices is off, the reopen profile is not saved and false comes back.
    /// </summary>
    public bool SaveReopenProfile(IEnumerable<ReopenCandidate> candidates) =>
        RememberChoices && _reopen.SaveProfile(candidates);

    private static bool IsAskedToClose(ZeroModeProgram program, ClassifiedProcess c)
    {
        // Locked, security, anti-cheat and own processes are never asked to close.
        // A platform component is only asked to close as part of a platform component program.
        return !c.IsLocked
            && c.Category is not ZeroModeCategory.Security and not ZeroModeCategory.AntiCheat and not ZeroModeCategory.Own
            && (c.Category != ZeroModeCategory.PlatformComponent || program.Category == ZeroModeCategory.PlatformComponent);
    }

    private static string KeptReason(ZeroModeProgram program, ClassifiedProcess c)
    {
        if (c.IsLocked || program.IsLocked)
        {
            return "Protegido: " + c.Reason;
        }

        // A process belonging to another program key is kept because the app group it sits in is
        // kept.
        if (c.ProgramKey != program.Key)
        {
            return "Parte de " + program.DisplayName + " (conservada).";
        }

        // A process the classifier did not protect is kept only because the user chose it; a
        // protected one shows the classifier's reason.
        return !c.IsProtected ? "Elegiste mantenerla abierta." : "Protegido: " + c.Reason;
    }

    private void BuildReport(bool cancelled)
    {
        Report = new ZeroModeReport(_results, cancelled);
        ReopenCandidates = _reopen.BuildCandidates(_results);
        Stage = ZeroModeStage.Report;
    }

    private HashSet<int> OpenPids() =>
        _results.Where(r => r.Outcome is ZeroModeOutcome.StillOpen or ZeroModeOutcome.NotResponding or ZeroModeOutcome.Failed)
            .Select(r => r.Process.Process.ProcessId).ToHashSet();

    private void Require(ZeroModeStage expected, string message)
    {
        if (Stage != expected)
        {
            throw new InvalidOperationException(message);
        }
    }
}
