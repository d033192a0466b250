/*
 * Presents one installed application for data binding, with descriptive fields fixed at creation
 * and a size that can be filled in later. Assigning a new SizeBytes raises PropertyChanged for it,
 * then pushes the formatted text through FormattedSize, which notifies again only if the text
 * differs.
 */
using System.ComponentModel;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui;

public class AppViewModel : INotifyPropertyChanged
{
    private long _sizeBytes;
    /// <summary>
    /// Starts with the same text FormatBytes returns for zero or negative sizes, so an unset size
    /// and a zero size look alike.
    /// </summary>
    private string _formattedSize = "N/A";

    /// <summary>
    /// Registro de origen tal como lo entrega la consulta del inventario.
    /// </summary>
    public required InstalledApplication App { get; init; }
    public required string InstalledDrive { get; init; }
    public required string DisplayName { get; init; }
    public required string DisplayVersion { get; init; }
    public required string Publisher { get; init; }
    public required string LastUsedFormatted { get; init; }
    public required int ExecutionCount { get; init; }
    
    public long SizeBytes
    {
        get => _sizeBytes;
        set
        {
            if (_sizeBytes != value)
            {
                _sizeBytes = value;
                OnPropertyChanged(nameof(SizeBytes));
                FormattedSize = FormatBytes(value);
            }
        }
    }

    public string FormattedSize
    {
        get => _formattedSize;
        set
        {
            if (_formattedSize != value)
            {
                _formattedSize = value;
                OnPropertyChanged(nameof(FormattedSize));
            }
        }
    }

    public static string FormatBytes(long bytes)
    {
        // Picks the largest binary unit that gives at least 1: 1610612736 bytes is 1.50 GB,
        // 5242880 bytes is 5.0 MB, and 500 bytes rounds to 0 KB. The number format follows the
        // current culture.
        if (bytes <= 0) return "N/A";
        const double GB = 1024.0 * 1024.0 * 1024.0;
        const double MB = 1024.0 * 1024.0;
        double gb = bytes / GB;
        if (gb >= 1.0) return $"{gb:F2} GB";
        double mb = bytes / MB;
        if (mb >= 1.0) return $"{mb:F1} MB";
        return $"{bytes / 1024.0:F0} KB";
    }


    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
}
