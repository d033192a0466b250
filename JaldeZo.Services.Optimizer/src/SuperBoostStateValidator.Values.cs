using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

internal static partial class SuperBoostStateValidator
{
    /// <summary>Tope del valor serializado (un REG_BINARY o MULTI_SZ hostil no debe inflar la memoria).</summary>
    private const int MaxSerializedLength = 64 * 1024;

    /// <summary>
    /// Un valor que no existía no lleva tipo ni contenido; uno que existía debe tener un tipo de
    /// <see cref="Kinds"/> y un contenido que se pueda reconstruir.
    /// </summary>
    private static string? ValueError(SuperBoostRegistryTweakState t)
    {
        if (!t.Existed)
        {
            return null;
        }

        if (t.ValueKind is null || !Kinds.Contains(t.ValueKind)) return "Tipo de valor de registro invalido.";
        if (t.SerializedValue is null || t.SerializedValue.Length > MaxSerializedLength) return "Valor de registro ausente o demasiado grande.";
        try
        {
            t.ToValue();
            return null;
        }
        catch (FormatException)
        {
            return "Valor de registro ilegible.";
        }
        catch (OverflowException)
        {
            return "Valor de registro fuera de rango.";
        }
    }
}
