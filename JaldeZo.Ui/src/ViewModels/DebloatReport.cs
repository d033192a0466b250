using JaldeZo.Core.Interfaces;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("JaldeZo.Tests")]

namespace JaldeZo.Ui.ViewModels;

/// <summary>Severidad del resultado de una operación de debloat.</summary>
internal enum DebloatOutcomeKind
{
    /// <summary>Todo se aplicó/restauró sin errores ni avisos.</summary>
    Success,

    /// <summary>Hubo efecto pero también errores o avisos.</summary>
    Partial,

    /// <summary>No se aplicó nada: no se debe contar como hecho.</summary>
    Failure,
}

/// <summary>
/// Informe descriptivo de una operación de debloat. Es la única fuente del mensaje que
/// ve el usuario: no repite el recuento de lo aplicado (el resumen final vive en exactamente
/// un sitio) y recoge cada error y aviso del resultado, para que ningún fallo quede
/// atribuido a otro tweak ni silenciado.
/// </summary>
internal sealed record DebloatReport(
    string Status,
    DebloatOutcomeKind Kind,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Construye los informes del debloat. Vive en la capa pura para que la narrativa
/// (éxito / parcial / fallo total) se pueda probar sin la Application de WPF.
/// </summary>
internal static class DebloatReportBuilder
{
    /// <summary>Detalles máximos que se muestran en un cuadro de mensaje; el resto va al log.</summary>
    public const int MaxDialogLines = 15;

    /// <summary>
    /// Construye el informe de una operación de debloat a partir de su resultado. Un
    /// resultado total sin ningún cambio aplicado es un <see cref="DebloatOutcomeKind.Failure"/>:
    /// nunca se puede presentar como éxito.
    /// </summary>
    /// <param name="headline">Nombre de la operación ("Modo Seguro Recomendado", "Seleccionados"...).</param>
    /// <param name="infinitive">Verbo en infinitivo para las frases ("aplicar", "restaurar").</param>
    /// <param name="participle">Participio para el resumen parcial ("aplicados", "restaurados").</param>
    /// <param name="successText">Frase de éxito con los recuentos correctos de la operación.</param>
    /// <param name="done">Cambios que llegaron a aplicarse o restaurarse.</param>
    /// <param name="result">Resultado del servicio.</param>
    public static DebloatReport Build(
        string headline,
        string infinitive,
        string participle,
        string successText,
        int done,
        DebloatOperationResult result)
    {
        // Cada acción fallida reporta su clave: el recuento sale de ahí, no de la cadena de
        // errores (que puede ser más larga que el número de acciones fallidas).
        int failedCount = result.FailedKeys.Count > 0
            ? result.FailedKeys.Count
            : (result.Success ? 0 : Math.Max(1, result.Errors.Count));
        // Warnings never count as failures; they only move an otherwise clean run from Success to
        // Partial.
        var warningCount = result.Warnings.Count;

        // Success only when nothing failed and nothing warned; the errors and warnings lists are
        // still passed through, and may hold entries if FailedKeys was empty and Success was true.
        if (failedCount == 0 && warningCount == 0)
        {
            return new DebloatReport(successText, DebloatOutcomeKind.Success,
                result.Errors, result.Warnings);
        }

        // Failure needs both zero done and at least one failure; zero done with only warnings
        // falls through to Partial, so "0 aplicados, 2 con aviso" is possible.
        if (done == 0 && failedCount > 0)
        {
            return new DebloatReport(
                $"{headline}: no se pudo {infinitive} ningún ajuste ({failedCount} con fallo). " +
                "Revisa el detalle.",
                DebloatOutcomeKind.Failure, result.Errors, result.Warnings);
        }

        // The done count always leads the details; e.g. done=3, two failed keys and one warning
        // gives "3 aplicados, 2 con fallo, 1 con aviso".
        var details = new List<string> { $"{done} {participle}" };
        if (failedCount > 0) details.Add($"{failedCount} con fallo");
        if (warningCount > 0) details.Add($"{warningCount} con aviso");

        return new DebloatReport(
            $"{headline} finalizó con advertencias: {string.Join(", ", details)}. Revisa el detalle.",
            DebloatOutcomeKind.Partial, result.Errors, result.Warnings);
    }

    /// <summary>
    /// Texto del cuadro de mensaje: el estado, los detalles (errores y avisos) hasta
    /// <see cref="MaxDialogLines"/> y la ubicación del log para el resto. Nunca repite el
    /// recuento de lo aplicado.
    /// </summary>
    public static string DialogMessage(DebloatReport report, string logLocation)
    {
        // Errors are listed before warnings, so when the cap cuts the list it is warnings that get
        // dropped first.
        var lines = report.Errors.Select(e => $"• {e}")
            .Concat(report.Warnings.Select(w => $"• Aviso: {w}"))
            .ToList();

        var message = new System.Text.StringBuilder(report.Status)
            .AppendLine()
            .AppendLine();

        foreach (var line in lines.Take(MaxDialogLines))
        {
            message.AppendLine(line);
        }

        // With 20 detail lines the dialog shows 15 and then "… y 5 más."; the full list only
        // reaches the log through the caller.
        if (lines.Count > MaxDialogLines)
        {
            message.AppendLine($"… y {lines.Count - MaxDialogLines} más.");
        }

        // A null, empty or whitespace log location adds no trailing line at all rather than a
        // dangling label.
        if (!string.IsNullOrWhiteSpace(logLocation))
        {
            message.AppendLine().Append("Detalle completo en el registro: ").Append(logLocation);
        }

        return message.ToString();
    }
}
