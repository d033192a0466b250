/*
 * Moves a file or directory to the Windows Recycle Bin through the Visual Basic FileSystem
 * helpers, showing only error dialogs; the caller's isDirectory flag chooses the helper.
 */
using Microsoft.VisualBasic.FileIO;

namespace JaldeZo.Services.Storage;

/// <summary>
/// Envía archivos o carpetas a la Papelera de reciclaje de Windows.
/// </summary>
public sealed class RecycleBinService : IRecycleBinService
{
    public void SendToRecycleBin(string path, bool isDirectory)
    {
        if (isDirectory)
        {
            // A user cancel throws OperationCanceledException instead of returning silently.
            FileSystem.DeleteDirectory(
                path,
                UIOption.OnlyErrorDialogs,
                RecycleOption.SendToRecycleBin,
                UICancelOption.ThrowException);
            return;
        }

        FileSystem.DeleteFile(
            path,
            UIOption.OnlyErrorDialogs,
            RecycleOption.SendToRecycleBin,
            UICancelOption.ThrowException);
    }
}
