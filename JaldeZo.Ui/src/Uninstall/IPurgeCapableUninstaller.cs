using JaldeZo.Core.Models;
using JaldeZo.Services.Uninstaller;

namespace JaldeZo.Ui.Uninstall;

/// <summary>Puerto del desinstalador profundo: planificar residuos, desinstalar/purgar y revertir.</summary>
public interface IPurgeCapableUninstaller
{
    /// <summary>Lista los residuos de la aplicación sin tocar nada.</summary>
    Task<PurgePlan> PlanPurgeAsync(InstalledApplication app, CancellationToken ct);

    /// <summary>Ejecuta el desinstalador oficial (si hay comando) y envía a cuarentena lo seleccionado.</summary>
    Task<DeepUninstallReport> UninstallAsync(InstalledApplication app, ResidualSelection selection, DeepUninstallOptions options, CancellationToken ct);

    /// <summary>Devuelve a su sitio lo enviado a cuarentena según el manifiesto.</summary>
    Task<bool> RollbackUninstallAsync(string rollbackFilePath, CancellationToken ct);
}
