namespace JaldeZo.Services.Optimizer;

/// <summary>Perfil al que pertenece una entrada del catálogo de debloat.</summary>
internal enum DebloatTier
{
    /// <summary>En el perfil recomendado (y en el agresivo).</summary>
    Recommended,

    /// <summary>Solo en el perfil gamer agresivo.</summary>
    Gamer,

    /// <summary>En ningún perfil; solo a mano.</summary>
    Optional,
}
