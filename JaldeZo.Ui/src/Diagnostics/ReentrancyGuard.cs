using JaldeZo.Ui.Logging;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Límite de reentrada de un método: permite anidar hasta <c>maxDepth</c> llamadas en el mismo
/// hilo y rechaza las siguientes, dejando constancia en el registro en lugar de recursar sin fin.
/// </summary>
public sealed class ReentrancyGuard
{
    private readonly string _name;
    private readonly int _maxDepth;
    private readonly IAppLogger? _logger;
    private readonly ThreadLocal<int> _depth = new();

    public ReentrancyGuard(string name, int maxDepth, IAppLogger? logger = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDepth, 1);
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _maxDepth = maxDepth;
        _logger = logger;
    }

    /// <summary>
    /// Entra si la profundidad actual del hilo no llegó al límite; el ámbito devuelto la
    /// restablece al liberarse.
    /// </summary>
    public bool TryEnter(out Scope scope)
    {
        if (_depth.Value >= _maxDepth)
        {
            _logger?.Warn($"Reentrada descartada en {_name}: profundidad máxima {_maxDepth} alcanzada.");
            scope = default;
            return false;
        }

        _depth.Value++;
        scope = new Scope(this);
        return true;
    }

    /// <summary>Ámbito de una entrada aceptada; liberarlo sale del nivel.</summary>
    public readonly struct Scope : IDisposable
    {
        private readonly ReentrancyGuard? _owner;

        internal Scope(ReentrancyGuard owner) => _owner = owner;

        public void Dispose()
        {
            if (_owner is not null && _owner._depth.Value > 0)
            {
                _owner._depth.Value--;
            }
        }
    }
}
