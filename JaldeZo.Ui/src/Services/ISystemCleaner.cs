using JaldeZo.Ui.Models;

namespace JaldeZo.Ui.Services;

/// <summary>Limpiador del sistema de la pestaña Limpieza (implementado por <see cref="SystemCleanerService"/>).</summary>
public interface ISystemCleaner
{
    /// <summary>Mide cada categoría de basura.</summary>
    Task<List<CleaningCategoryItem>> ScanJunkAsync(IProgress<string>? progress = null);

    /// <summary>Limpia las categorías seleccionadas con tamaño.</summary>
    Task<CleaningReport> CleanJunkAsync(IEnumerable<CleaningCategoryItem> itemsToClean, IProgress<string>? progress = null);

    /// <summary>Resume el uso de la unidad y sus carpetas más grandes.</summary>
    Task<(DriveSpaceSummary Summary, List<LargeFolderItem> Folders)> AnalyzeDriveSpaceAsync(string driveLetter, IProgress<string>? progress = null);
}
