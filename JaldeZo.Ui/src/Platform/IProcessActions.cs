namespace JaldeZo.Ui.Platform;

/// <summary>Acciones sobre procesos y el shell de Windows.</summary>
public interface IProcessActions
{
    /// <summary>Identidad del proceso en ejecución con ese PID, o null si no existe o no se puede leer.</summary>
    ProcessIdentity? TryGetIdentity(int processId);

    /// <summary>
    /// Termina el proceso solo si sigue siendo <paramref name="identity"/>. Lanza
    /// <see cref="System.ComponentModel.Win32Exception"/> si Windows lo deniega.
    /// </summary>
    ProcessKillOutcome KillIfUnchanged(ProcessIdentity identity);

    /// <summary>Abre la carpeta en el Explorador.</summary>
    void OpenFolder(string path);

    /// <summary>Abre un documento, programa o URI con el shell.</summary>
    void StartShell(string target);

    /// <summary>Abre el Explorador con el archivo seleccionado.</summary>
    void RevealInExplorer(string path);
}
