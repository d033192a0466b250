namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>Dónde está hoy el valor de una entrada del diario respecto a lo registrado.</summary>
internal enum EntryPosition
{
    /// <summary>Ni el valor nuevo ni el original: alguien lo cambió.</summary>
    Other,

    /// <summary>Sigue con el valor que escribió el ajuste.</summary>
    New,

    /// <summary>Ya tiene el valor original.</summary>
    Original,

    /// <summary>Mismo significado que <see cref="New"/>.</summary>
    AtNew = New,

    /// <summary>Mismo significado que <see cref="Original"/>.</summary>
    AtOriginal = Original,
}
