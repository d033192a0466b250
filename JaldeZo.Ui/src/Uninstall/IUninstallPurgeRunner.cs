using JaldeZo.Core.Models;

namespace JaldeZo.Ui.Uninstall;

/// <summary>Desinstalación quirúrgica completa de una aplicación: oficial, revisión de residuos y purga.</summary>
public interface IUninstallPurgeRunner
{
    /// <summary>Ejecuta el flujo completo e informa del desenlace.</summary>
    Task<UninstallPurgeOutcome> RunAsync(InstalledApplication app, IProgress<string>? progress, CancellationToken ct);
}
