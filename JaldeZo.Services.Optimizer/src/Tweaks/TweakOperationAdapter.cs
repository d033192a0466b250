using Microsoft.Win32;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Core.Tweaks;
using RegistryHive = JaldeZo.Core.Tweaks.RegistryHive;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Applies and reverts one concrete tweak operation. Stateless apart from DI.</summary>
internal sealed class TweakOperationAdapter
{
    private readonly IRegistryAccessor _registry;
    private readonly ITweakServiceControl _services;
    private readonly IReadOnlyList<IExtraOperationHandler> _handlers;

    public TweakOperationAdapter(
        IRegistryAccessor registry,
        ITweakServiceControl services,
        IPowerSettingControl? power = null,
        IScheduledTaskControl? tasks = null)
    {
        _registry = registry;
        _services = services;
        // Handlers exist only for controls that were injected, so without power or task control
        // those operations report as unsupported.
        var handlers = new List<IExtraOperationHandler>();
        if (power is not null)
        {
            handlers.Add(new PowerOperationHandler(power));
        }

        if (tasks is not null)
        {
            handlers.Add(new TaskOperationHandler(tasks));
        }

        _handlers = handlers;
    }

    /// <summary>
    /// Extra handlers are consulted after the built-in registry and service kinds.
    /// </summary>
    public bool IsSupported(TweakOperation op) =>
        op is RegistryValueOperation or ServiceStartTypeOperation || HandlerFor(op) is not null;

    /// <summary>
    /// Never touch a service Windows won't run without. A catalog slip or a
    /// tampered file must not be able to make a tweak disable one of them.
    /// </summary>
    public static bool IsProtectedService(string name) => DebloatGuards.IsProtectedService(name);

    /// <summary>
    /// Any hive other than LocalMachine maps to HKCU, and the path is normalized so that keys from
    /// different sources compare equal.
    /// </summary>
    public static string KeyOf(RegistryValueOperation r) =>
        (r.Hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU") + "\\" + RegistryPair.Normalize(r.Path);

    /// <summary>
    /// Any kind not listed, including a future one, maps to "disabled", so a new enum member would
    /// disable the service.
    /// </summary>
    public static string StartText(ServiceStartKind kind) => kind switch
    {
        ServiceStartKind.Automatic => "auto",
        ServiceStartKind.AutomaticDelayed => "delayed-auto",
        ServiceStartKind.Manual => "demand",
        _ => "disabled",
    };

    public async Task<string?> UnavailableAsync(TweakOperation op, CancellationToken ct)
    {
        if (HandlerFor(op) is { } handler)
        {
            return await handler.UnavailableAsync(op, ct);
        }

        // A null start type is read as "service not installed" here.
        return op is ServiceStartTypeOperation s && _services.GetStartType(s.ServiceName) is null
            ? $"el servicio {s.ServiceName} no existe en este equipo"
            : null;
    }

    public async Task<bool> MatchesAsync(TweakOperation op, CancellationToken ct)
    {
        if (HandlerFor(op) is { } handler)
        {
            return await handler.MatchesAsync(op, ct);
        }

        return op switch
        {
            RegistryValueOperation r => RegistryMatches(r),
            ServiceStartTypeOperation s => _services.GetStartType(s.ServiceName) == StartText(s.StartType),
            _ => false,
        };
    }

    /// <summary>True when a rollback entry recorded from the same target/name exists.</summary>
    public async Task<bool> IsCoveredAsync(
        IReadOnlyCollection<RollbackEntry> pending,
        TweakOperation op,
        CancellationToken ct)
    {
        if (HandlerFor(op) is { } handler)
        {
            return await handler.IsCoveredAsync(pending, op, ct);
        }

        // Matches by key and value name, ignoring case, so any pending entry for the same value
        // covers the operation whatever session or origin recorded it.
        return pending.Any(e => op switch
        {
            RegistryValueOperation r => e.Kind == RollbackKind.RegistryValue
                && SameKey(e.Target, KeyOf(r))
                && SameName(e.Name, r.Name),
            ServiceStartTypeOperation s => e.Kind == RollbackKind.ServiceStartType
                && SameName(e.Target, s.ServiceName),
            _ => false,
        });
    }

    public async Task<IReadOnlyList<RollbackEntry>> BuildEntriesAsync(
        TweakOperation op, string sessionId, string origin, CancellationToken ct)
    {
        if (HandlerFor(op) is { } handler)
        {
            return await handler.BuildEntriesAsync(op, sessionId, origin, ct);
        }

        return new[] { BuildEntry(op, sessionId, origin) };
    }

    private RollbackEntry BuildEntry(TweakOperation op, string sessionId, string origin)
    {
        // ExistedBefore is always true for services, so a revert always sets a start type and
        // never removes the service.
        if (op is ServiceStartTypeOperation s)
        {
            return new RollbackEntry
            {
                SessionId = sessionId, Origin = origin,
                Kind = RollbackKind.ServiceStartType, Target = s.ServiceName, ExistedBefore = true,
                OriginalValue = _services.GetStartType(s.ServiceName),
                NewValue = StartText(s.StartType),
            };
        }

        // Any operation that no handler owns and that is not a service operation is assumed to be
        // a registry operation; other types throw an InvalidCastException here.
        var r = (RegistryValueOperation)op;
        var key = KeyOf(r);

        // The snapshot records the normalized value about to be written as the new value.
        var entry = RegistrySnapshot.Capture(_registry, sessionId, key, r.Name,
            Normalize(r.Value)) with { Origin = origin };

        // Keep the kind the value had before; for a value that didn't exist,
        // record the kind about to be written.
        var kind = entry.ExistedBefore
            ? _registry.GetValueKind(key, r.Name)
            : ToWin32(r.Kind);
        // With no readable kind the entry keeps whatever ValueKind the snapshot gave it.
        return kind is null ? entry : entry with { ValueKind = kind.Value.ToString() };
    }

    public Task WriteAsync(TweakOperation op, CancellationToken ct)
    {
        if (HandlerFor(op) is { } handler)
        {
            return handler.WriteAsync(op, ct);
        }

        if (op is ServiceStartTypeOperation s)
        {
            return _services.SetStartTypeAsync(s.ServiceName, StartText(s.StartType), ct);
        }

        var r = (RegistryValueOperation)op;
        _registry.SetValue(KeyOf(r), r.Name, Normalize(r.Value), ToWin32(r.Kind));
        return Task.CompletedTask;
    }

    public async Task<EntryPosition> PositionOfAsync(RollbackEntry e, CancellationToken ct)
    {
        if (HandlerFor(e) is { } handler)
        {
            return await handler.PositionOfAsync(e, ct);
        }

        // Entries of other kinds with no owning handler are reported as neither new nor original.
        if (e.Kind is not (RollbackKind.RegistryValue or RollbackKind.ServiceStartType))
        {
            return EntryPosition.Other;
        }

        if (e.Kind == RollbackKind.ServiceStartType)
        {
            var now = _services.GetStartType(e.Target);
            // The new value is checked first, so an entry whose new and original values are equal
            // reads as New.
            return now == e.NewValue ? EntryPosition.New
                 : now == e.OriginalValue ? EntryPosition.Original
                 : EntryPosition.Other;
        }

        var exists = Exists(e.Target, e.Name);
        var current = exists ? RegistrySnapshot.Serialize(_registry.GetValue(e.Target, e.Name)) : null;

        // Serialized comparison so int/long values match the stored new value.
        if (exists && current == e.NewValue && KindIs(e.Target, e.Name, null))
        {
            return EntryPosition.New;
        }

        // A value that did not exist before is at its original state only when it is absent again.
        var atOriginal = e.ExistedBefore
            ? exists && current == e.OriginalValue && KindIs(e.Target, e.Name, e.ValueKind)
            : !exists;
        return atOriginal ? EntryPosition.Original : EntryPosition.Other;
    }

    public async Task RestoreAsync(RollbackEntry e, CancellationToken ct)
    {
        if (HandlerFor(e) is { } handler)
        {
            await handler.RestoreAsync(e, ct);
            return;
        }

        if (e.Kind is not (RollbackKind.RegistryValue or RollbackKind.ServiceStartType))
        {
            throw new NotSupportedException($"Este equipo no tiene el control necesario para restaurar una entrada {e.Kind}.");
        }

        if (e.Kind == RollbackKind.ServiceStartType)
        {
            // With no recorded original start type, the service is restored to manual ("demand").
            await _services.SetStartTypeAsync(e.Target, e.OriginalValue ?? "demand", ct);
        }
        else if (e.ExistedBefore)
        {
            // Round-trip the original serialized value so the revert matches its
            // original type and its recorded kind.
            var value = RegistrySnapshot.Deserialize(e.ValueKind, e.OriginalValue);
            // An unparsable or missing kind falls back to String, so the value is written as text.
            var kind = Enum.TryParse<RegistryValueKind>(e.ValueKind, out var parsed)
                ? parsed
                : RegistryValueKind.String;
            _registry.SetValue(e.Target, e.Name, value, kind);
        }
        else
        {
            // The value did not exist before, so reverting deletes it rather than writing an empty
            // value.
            _registry.DeleteValue(e.Target, e.Name);
        }
    }

    public string Describe(TweakOperation op)
    {
        if (HandlerFor(op) is { } handler)
        {
            return handler.Describe(op);
        }

        return op switch
        {
            RegistryValueOperation r => r.Name,
            ServiceStartTypeOperation s => "servicio " + s.ServiceName,
            _ => op.GetType().Name,
        };
    }

    public string Label(RollbackEntry e)
    {
        if (HandlerFor(e) is { } handler)
        {
            return handler.Label(e);
        }

        return e.Kind == RollbackKind.ServiceStartType ? "El servicio " + e.Target : "El valor " + e.Name;
    }

    /// <summary>
    /// The first handler that accepts the operation wins, so handler order decides overlaps; power
    /// comes before tasks.
    /// </summary>
    private IExtraOperationHandler? HandlerFor(TweakOperation op) => _handlers.FirstOrDefault(h => h.CanHandle(op));

    private IExtraOperationHandler? HandlerFor(RollbackEntry e) => _handlers.FirstOrDefault(h => h.Owns(e));

    private bool RegistryMatches(RegistryValueOperation r)
    {
        var key = KeyOf(r);
        // The kind is checked before the data, so the right number stored under a different kind
        // does not count as applied.
        if (!Exists(key, r.Name) || !KindIs(key, r.Name, ToWin32(r.Kind).ToString()))
        {
            return false;
        }

        // Serialized comparison so int/long and data types match correctly.
        var current = RegistrySnapshot.Serialize(_registry.GetValue(key, r.Name));
        var wanted = RegistrySnapshot.Serialize(Normalize(r.Value));
        return current == wanted;
    }

    private bool Exists(string key, string name) =>
        _registry.KeyExists(key) && _registry.GetValueNames(key).Any(n =>
            string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the value has the expected kind, or when no kind is expected or it can't be read.</summary>
    private bool KindIs(string key, string name, string? expected)
    {
        // KindIs is lenient: an unreadable kind counts as a match, so the data comparison decides.
        var kind = _registry.GetValueKind(key, name);
        return expected is null || kind is null
            || string.Equals(kind.Value.ToString(), expected, StringComparison.Ordinal);
    }

    private static bool SameKey(string a, string b) =>
        string.Equals(RegistryPair.Normalize(a), RegistryPair.Normalize(b), StringComparison.OrdinalIgnoreCase);

    private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Registry provider interop (int→DWord, long→QWord). <c>uint</c>/<c>ulong</c> don't map, so normalize.</summary>
    internal static object? Normalize(object? value) => value switch
    {
        uint u => (int)u,
        ulong u => (long)u,
        IEnumerable<string> m when value is not string => m.ToArray(),
        _ => value,
    };

    internal static RegistryValueKind ToWin32(RegistryValueKindEx kind) => kind switch
    {
        RegistryValueKindEx.DWord => RegistryValueKind.DWord,
        RegistryValueKindEx.QWord => RegistryValueKind.QWord,
        RegistryValueKindEx.ExpandString => RegistryValueKind.ExpandString,
        RegistryValueKindEx.MultiString => RegistryValueKind.MultiString,
        RegistryValueKindEx.Binary => RegistryValueKind.Binary,
        _ => RegistryValueKind.String,
    };
}
