namespace JaldeZo.Ui.Platform;

/// <summary>Si la ventana de JaldeZo está en primer plano, y sus cambios.</summary>
public interface IWindowActivationState
{
    /// <summary>La aplicación tiene la ventana activa.</summary>
    bool IsActive { get; }

    /// <summary>La aplicación pasó a primer plano.</summary>
    event Action? Activated;

    /// <summary>La aplicación dejó el primer plano.</summary>
    event Action? Deactivated;
}
