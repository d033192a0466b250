namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Índices de un ajuste de energía con corriente (AC) y con batería (DC).</summary>
public readonly record struct PowerIndexes(uint Ac, uint Dc)
{
    /// <summary>Índice de la fuente indicada.</summary>
    public uint Of(PowerSource source) => source == PowerSource.Ac ? Ac : Dc;
}
