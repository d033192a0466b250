/*
 * Holds one launcher or game entry's identity and three state flags (installed, optimized,
 * selected), and turns them into Spanish display strings and theme brushes for a card. Each flag
 * setter stores the value, raises its own change notice, then calls UpdateVisuals, which raises a
 * notice for every name in VisualProperties so bindings re-read the computed properties. The
 * computed properties cache nothing: each read re-evaluates the flags and fetches brushes through
 * ThemeBrush.Get.
 */
using System.ComponentModel;
using System.Windows.Media;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Controls;

namespace JaldeZo.Ui.ViewModels
{
    /// <summary>
    /// Represents a gaming platform or game card without arcane jargon.
    /// When IsInstalled / IsOptimized / IsSelected change, the setter raises
    /// PropertyChanged for the property itself and calls UpdateVisuals(), which
    /// refreshes every derived text and brush property.
    /// </summary>
    public class GameCardViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public required string GameId { get; init; }
        public required string DisplayName { get; init; }
        public string GameIcon { get; set; } = "Icon.Gamepad2";
        public required LauncherType LauncherType { get; init; }

        /// <summary>
        /// InstallDirectory, ConfigFilePath and DetailsText are plain properties with no change
        /// notice, so their shown text refreshes only when a flag setter runs or a caller invokes
        /// UpdateVisuals after assigning them.
        /// </summary>
        public string? InstallDirectory { get; set; }
        public required string ConfigFilePath { get; set; }

        private bool _isInstalled;
        public bool IsInstalled
        {
            get => _isInstalled;
            set
            {
                // There is no equality check, so assigning the same value still raises IsInstalled
                // plus all thirteen visual notices.
                _isInstalled = value;
                OnPropertyChanged(nameof(IsInstalled));
                UpdateVisuals();
            }
        }

        private bool _isOptimized;
        public bool IsOptimized
        {
            get => _isOptimized;
            set
            {
                _isOptimized = value;
                OnPropertyChanged(nameof(IsOptimized));
                UpdateVisuals();
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                UpdateVisuals();
            }
        }

        /// <summary>
        /// Null and empty both fall to the fallback text; for example, InstallDirectory "C:\Games"
        /// gives "Carpeta: C:\Games".
        /// </summary>
        public string InstallPathText => !string.IsNullOrEmpty(InstallDirectory)
            ? $"Carpeta: {InstallDirectory}"
            : "Carpeta: Detectado en sistema";

        public string ConfigPathText => !string.IsNullOrEmpty(ConfigFilePath)
            ? $"Config: {ConfigFilePath}"
            : "Config: No encontrada";

        /// <summary>
        /// For example, DisplayName "Demo" with IsInstalled false yields "Demo (No instalado)".
        /// </summary>
        public string DisplayNameWithStatus => $"{DisplayName} ({(IsInstalled ? "Detectado" : "No instalado")})";

        public string StatusBadgeText => IsInstalled ? "DETECTADO" : "NO INSTALADO";

        public Brush StatusBadgeBg => IsInstalled ? ThemeBrush.Get("Status.Ok.ChipBg") : ThemeBrush.Get("Border.Subtle");
        public Brush StatusBadgeFg => IsInstalled ? ThemeBrush.Get("Status.Ok") : ThemeBrush.Get("Text.Secondary");

        public string OptimizationBadgeText
        {
            get
            {
                // An uninstalled card shows a dash whatever IsOptimized holds, so the optimization
                // state appears only for detected entries.
                if (!IsInstalled) return "—";
                return IsOptimized ? "OPTIMIZADO ESPORTS" : "STOCK / DEFAULT";
            }
        }

        // Badge colours come from palette tokens:
        //   Not installed -> Bg.Surface + Text.Secondary
        //   Stock         -> Bg.SurfaceRaised + Text.Primary
        //   Optimized     -> Status.Caution + Text.OnAccent

        public Brush OptimizationBadgeBg => IsInstalled
            ? (IsOptimized ? ThemeBrush.Get("Status.Caution") : ThemeBrush.Get("Bg.SurfaceRaised"))
            : ThemeBrush.Get("Bg.Surface");

        public Brush OptimizationBadgeFg => IsInstalled
            ? (IsOptimized ? ThemeBrush.Get("Text.OnAccent") : ThemeBrush.Get("Text.Primary"))
            : ThemeBrush.Get("Text.Secondary");

        /// <summary>
        /// Unlike the badges, this checks IsOptimized alone, so an entry that is optimized but not
        /// installed still gets the Status.Ok brush.
        /// </summary>
        public Brush DetailsFg => IsOptimized ? ThemeBrush.Get("Status.Ok") : ThemeBrush.Get("Text.Secondary");

        public string DetailsText { get; set; } = string.Empty;

        public Brush CardBackground => IsSelected ? ThemeBrush.Get("Bg.SurfaceSelected") : ThemeBrush.Get("Bg.Surface");
        public Brush CardBorderBrush => IsSelected ? ThemeBrush.Get("Border.Focus") : ThemeBrush.Get("Border.Subtle");

        // Derived/visual properties refreshed together whenever an underlying state changes.
        private static readonly string[] VisualProperties =
        {
            nameof(InstallPathText), nameof(ConfigPathText), nameof(DisplayNameWithStatus),
            nameof(StatusBadgeText), nameof(StatusBadgeBg), nameof(StatusBadgeFg),
            nameof(OptimizationBadgeText), nameof(OptimizationBadgeBg), nameof(OptimizationBadgeFg),
            nameof(DetailsText), nameof(DetailsFg), nameof(CardBackground), nameof(CardBorderBrush)
        };

        /// <summary>
        /// A computed property missing from VisualProperties will not refresh in bindings, and the
        /// list is static and shared by all instances.
        /// </summary>
        public void UpdateVisuals()
        {
            foreach (var p in VisualProperties)
                OnPropertyChanged(p);
        }

        /// <summary>
        /// With no subscribers the null-conditional call does nothing, and a null name is passed
        /// through as is.
        /// </summary>
        protected void OnPropertyChanged(string? name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
