namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Sonda de memoria opcional. Desactivada por defecto: sin la variable
/// <see cref="EnvironmentVariable"/> no hace nada.
/// <para>
/// Con la variable, que trae la ruta del fichero, el arranque escribe la cabecera CSV y arranca
/// un timer que añade una línea cada 2 s; las marcas <c>Mark("...")</c> añaden una línea con la
/// etiqueta del evento.
/// </para>
/// </summary>
public static partial class MemoryProbe
{
    /// <summary>Variable de entorno con la ruta del fichero de registro; sin valor, no-op.</summary>
    public const string EnvironmentVariable = "WD_MEM_PROBE";

    /// <summary>Cabecera del CSV (separador ';', decimales con punto, cultura invariante).</summary>
    public static string Header => "msDesdeInicio;eventoOUtc;wsMB;privadoMB;gcTotalMB;gcHeapMB;gcCommittedMB;hilos;handles;gen0;gen1;gen2";

    private static System.Threading.Timer? s_timer;
    private static string? s_path;

    /// <summary>
    /// Línea CSV de un tick: tamaños en MB con un decimal, conteos enteros, separador ';' y
    /// cultura invariante. Único punto de formato de la sonda.
    /// </summary>
    public static string FormatLine(
        long msSinceStart,
        string tag,
        long ws,
        long priv,
        long gcTotal,
        long gcHeap,
        long gcCommitted,
        int threads,
        int handles,
        int g0,
        int g1,
        int g2)
    {
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
        // Uses the invariant culture, so decimals are always '.', and this never clashes with the
        // ';' separator under a locale that uses ',' for decimals.
        return string.Join(';',
        [
            msSinceStart.ToString(culture),
            tag,
            (ws / 1048576.0).ToString("F1", culture),
            (priv / 1048576.0).ToString("F1", culture),
            (gcTotal / 1048576.0).ToString("F1", culture),
            (gcHeap / 1048576.0).ToString("F1", culture),
            (gcCommitted / 1048576.0).ToString("F1", culture),
            threads.ToString(culture),
            handles.ToString(culture),
            g0.ToString(culture),
            g1.ToString(culture),
            g2.ToString(culture),
        ]);
    }

    /// <summary>
    /// Arranca la sonda si <see cref="EnvironmentVariable"/> trae ruta: escribe la cabecera
    /// y arranca el timer de 2 s. Invocado al arranque de la app, antes de la ventana.
    /// </summary>
    public static void StartIfRequested()
    {
        try
        {
            string? path = System.Environment.GetEnvironmentVariable(EnvironmentVariable);
            // Does nothing without a path, and does nothing if it has already started, so a second
            // call neither truncates the file nor adds a timer.
            if (string.IsNullOrWhiteSpace(path) || s_timer is not null) return;
            s_path = path;
            // Overwrites any existing file, so each run starts a fresh CSV with only the header.
            System.IO.File.WriteAllText(path, Header + System.Environment.NewLine);
            // A dueTime of 0 writes the first tick at once, then every 2000 ms. The timer is kept
            // in s_timer, so it is never collected while the probe runs.
            s_timer = new System.Threading.Timer(_ => Append("tick"), null, 0, 2000);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException)
        {
            // Sonda best-effort: un fallo de E/S no rompe la ejecución.
        }
    }

    /// <summary>
    /// Escribe una marca de evento explícito (<c>"1erClick"</c>, <c>"1erFoco"</c>) solo si la
    /// sonda está activa.
    /// </summary>
    public static void Mark(string tag)
    {
        // When the probe is off, a mark is dropped without writing anything.
        if (s_timer is not null)Append(tag);
    }
}
