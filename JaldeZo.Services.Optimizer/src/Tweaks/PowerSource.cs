namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Fuente de energía de un índice de powercfg.</summary>
public enum PowerSource
{
    /// <summary>Con corriente.</summary>
    Ac,

    /// <summary>Con batería.</summary>
    Dc,
}
