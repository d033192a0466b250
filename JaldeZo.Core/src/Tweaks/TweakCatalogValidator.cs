/*
 * Checks a batch of tweak definitions and collects every rule violation instead of stopping at the
 * first. Validate walks the list once, reports repeated Ids, and then drains ValidateOne, which
 * chains lazy checks for the Id, texts, operations, risk texts, sources and conflict references.
 * Operations are checked for a value-kind mismatch, for format against ScheduledTaskPath and
 * PowerSettingRules, and against the forbidden-target list. Each error carries the tweak's Id, or
 * an empty string when the Id is null.
 */
using System.Text.RegularExpressions;

namespace JaldeZo.Core.Tweaks;

/// <summary>Comprueba que el catálogo de tweaks está bien formado antes de que pueda llegar al usuario.</summary>
public static class TweakCatalogValidator
{
    // Id = categoria.slug-en-minusculas, un único punto
    private static readonly Regex IdFormat = new(
        @"^[a-z0-9]+(-[a-z0-9]+)*\.[a-z0-9]+(-[a-z0-9]+)*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Objetivos que ningún tweak puede tocar, por muy probado y arriesgado que diga estar.
    /// </summary>
    public static IReadOnlyList<ForbiddenTarget> ForbiddenTargets { get; } = ForbiddenTargetList.Build();

    /// <returns>Lista vacía si todo es válido; si no, los errores encontrados.</returns>
    public static IReadOnlyList<TweakValidationError> Validate(IEnumerable<TweakDefinition> tweaks)
    {
        ArgumentNullException.ThrowIfNull(tweaks);

        var list = tweaks.ToList();
        // All Ids are gathered up front, so a conflict may name a tweak that appears later in the
        // batch; a null Id is stored as an empty string.
        var ids = new HashSet<string>(list.Select(t => t.Id ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<TweakValidationError>();

        foreach (var t in list)
        {
            // Add fails on the second and later occurrences, so an Id seen three times gives two
            // DuplicateId errors and the first copy is not flagged. Every copy is still fully
            // validated.
            if (!seen.Add(t.Id ?? string.Empty))
                errors.Add(Err(t, TweakValidationRule.DuplicateId, "Id duplicado."));

            // ValidateOne is a lazy iterator, and AddRange runs it here, so each tweak's errors
            // stay together in check order.
            errors.AddRange(ValidateOne(t, ids));
        }

        return errors;
    }

    private static IEnumerable<TweakValidationError> ValidateOne(TweakDefinition t, ISet<string> ids)
    {
        // A null Id is tested as empty and fails. For example "privacy.disable-telemetry" passes,
        // while "Privacy.x" and "a.b.c" fail.
        if (!IdFormat.IsMatch(t.Id ?? string.Empty))
            yield return Err(t, TweakValidationRule.InvalidId, "El Id debe ser categoria.slug-en-minusculas.");

        if (string.IsNullOrWhiteSpace(t.Title))
            yield return Err(t, TweakValidationRule.EmptyTitle, "Título vacío.");

        if (string.IsNullOrWhiteSpace(t.Description))
            yield return Err(t, TweakValidationRule.EmptyDescription, "Descripción vacía.");

        foreach (var err in ValidateOperations(t))
            yield return err;

        foreach (var err in ValidateRiskTexts(t))
            yield return err;

        foreach (var err in ValidateSources(t))
            yield return err;

        // Each conflict must name an Id from this same batch, compared case-insensitively.
        foreach (var conflict in t.Conflicts.Where(c => !ids.Contains(c)))
            yield return Err(t, TweakValidationRule.UnknownConflict, $"Conflicto con Id inexistente: {conflict}.");
    }

    private static IEnumerable<TweakValidationError> ValidateOperations(TweakDefinition t)
    {
        // With no operations this error is the only result, because the loop below has nothing to
        // check.
        if (t.Operations.Count == 0)
            yield return Err(t, TweakValidationRule.NoOperations, "El tweak no tiene operaciones.");

        foreach (var op in t.Operations)
        {
            // Only registry value writes have a kind and a value. One operation can give up to
            // three errors, one from each check below.
            if (op is RegistryValueOperation rv && !TweakValueKinds.Matches(rv.Kind, rv.Value))
                yield return Err(t, TweakValidationRule.ValueKindMismatch,
                    $"El valor de {rv.Name} no coincide con el tipo {rv.Kind}.");

            // FormatProblem returns at most one message, taken from the first of its cases that
            // applies.
            if (FormatProblem(op) is { } problem)
                yield return Err(t, TweakValidationRule.InvalidOperationFormat, problem);

            // Only the first matching forbidden entry is reported, so an operation that matches
            // two entries gives one error.
            if (ForbiddenTargets.FirstOrDefault(f => f.Matches(op)) is { } forbidden)
                yield return Err(t, TweakValidationRule.ForbiddenTarget, $"Destino prohibido: {forbidden.Reason}.");
        }
    }

    /// <summary>Problema de formato de una operación, o <see langword="null"/> si está bien formada.</summary>
    private static string? FormatProblem(TweakOperation op) => op switch
    {
        ScheduledTaskStateOperation s when !ScheduledTaskPath.IsValid(s.TaskPath)
            => $"Ruta de tarea programada no válida: {s.TaskPath}.",
        PowerSettingOperation p when !PowerSettingRules.IsGuid(p.SubgroupGuid) || !PowerSettingRules.IsGuid(p.SettingGuid)
            => "El subgrupo y el ajuste de energía deben ser GUID (xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx).",
        PowerSettingOperation p when !PowerSettingRules.IsValidValue(p.AcValue) || !PowerSettingRules.IsValidValue(p.DcValue)
            => "Los valores de energía no pueden ser negativos.",
        _ => null,
    };

    private static IEnumerable<TweakValidationError> ValidateRiskTexts(TweakDefinition t)
    {
        // Probado needs no risk texts, Risky needs all three, and any other level needs only
        // WhatCanBreak.
        if (t.Risk == TweakRisk.Probado)
            yield break;

        if (string.IsNullOrWhiteSpace(t.WhatCanBreak))
            yield return Err(t, TweakValidationRule.MissingWhatCanBreak, "Falta «qué puede romper».");

        if (t.Risk != TweakRisk.Risky)
            yield break;

        if (string.IsNullOrWhiteSpace(t.ForWhom))
            yield return Err(t, TweakValidationRule.MissingForWhom, "Falta «para quién tiene sentido».");

        if (string.IsNullOrWhiteSpace(t.HowToUndo))
            yield return Err(t, TweakValidationRule.MissingHowToUndo, "Falta «cómo se deshace».");
    }

    private static IEnumerable<TweakValidationError> ValidateSources(TweakDefinition t)
    {
        if (t.Sources.Count == 0)
            yield return Err(t, TweakValidationRule.MissingSource, "Falta al menos una fuente.");

        // Each source that is not https is reported on its own, next to the MissingSource check.
        foreach (var s in t.Sources.Where(s => !IsHttps(s)))
            yield return Err(t, TweakValidationRule.InvalidSource, $"La fuente debe ser una URL https: {s}.");
    }

    /// <summary>
    /// The URI must be absolute with the https scheme, so an http address or a bare host name
    /// without a scheme fails.
    /// </summary>
    private static bool IsHttps(string s) =>
        Uri.TryCreate(s, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    private static TweakValidationError Err(TweakDefinition t, TweakValidationRule rule, string msg) =>
        new(t.Id ?? string.Empty, rule, msg);
}
