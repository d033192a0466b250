using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui.Lifecycle;

/// <summary>Un paso del cierre ordenado de la aplicación.</summary>
public sealed record ShutdownStep(string Name, Action Execute);

/// <summary>
/// Ejecuta los pasos de cierre en el <b>orden calculado</b> y, si uno falla,
/// registra el error y <b>sigue con los demás</b>: así se completan los siguientes
/// (guardar, liberar, reiniciar) y no hay fugas por un fallo en el medio. Se
/// ejecuta una sola vez aunque lo llamen varias.
/// </summary>
public sealed class ShutdownCoordinator
{
    private readonly IAppLogger _logger;
    private readonly IReadOnlyList<ShutdownStep> _steps;
    private bool _executed;

    public ShutdownCoordinator(IAppLogger logger, IEnumerable<ShutdownStep> steps)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Copied to a list so the order is fixed at construction and later changes to the caller's
        // sequence have no effect.
        _steps = (steps ?? throw new ArgumentNullException(nameof(steps))).ToList();
    }

    /// <summary>
    /// Ejecuta el cierre y devuelve los nombres de los pasos que fallaron (vacío si
    /// ninguno, o si ya se había ejecutado).
    /// </summary>
    public IReadOnlyList<string> Run()
    {
        // Idempotent: a second call does nothing and reports no failures. The flag is not locked,
        // so calls are expected from one thread.
        if (_executed)
        {
            return Array.Empty<string>();
        }

        _executed = true;
        var failed = new List<string>();
        // Steps run in list order; a throwing step is logged and the loop continues with the next
        // one.
        foreach (var step in _steps)
        {
            try
            {
                step.Execute();
            }
            catch (Exception exception)
            {
                failed.Add(step.Name);
                _logger.Error($"Fallo en el paso de cierre '{step.Name}'.", exception);
            }
        }

        return failed;
    }
}
