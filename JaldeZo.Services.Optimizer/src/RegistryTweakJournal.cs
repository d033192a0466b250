using System;
using System.Collections.Generic;
using Microsoft.Win32;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer
{
    // Guarda el valor exacto que existía antes de cada ajuste (con su kind REG_*). Si el valor no
    // existía, también queda registrado para poder borrarlo al deshacer, en vez de dejar uno vacío.
    internal sealed class RegistryTweakJournal
    {
        private readonly IRegistryAccessor _registry;
        private readonly List<AppliedTweak> _applied = new();

        public RegistryTweakJournal(IRegistryAccessor registry)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        public IReadOnlyList<AppliedTweak> Applied => _applied;

        public void Set(string keyPath, string valueName, object value)
        {
            // The prior value is read before the write; reading after it would record the new
            // value as the old one.
            var previousValue = _registry.GetValue(keyPath, valueName);
            var existed = previousValue is not null;
            // The kind is only asked for when the value existed, and it is kept so that undo
            // writes back the same REG_* type.
            var previousKind = existed ? _registry.GetValueKind(keyPath, valueName) : null;
            // The entry is added before SetValue, so a failed write still leaves an entry that
            // undo will handle.
            _applied.Add(new AppliedTweak(keyPath, valueName, previousValue, existed, previousKind));
            _registry.SetValue(keyPath, valueName, value);
        }
    }
}
