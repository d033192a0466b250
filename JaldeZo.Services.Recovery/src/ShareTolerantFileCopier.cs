using System.IO;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Copies files while sharing read and write access with other processes, so a save file
/// still open in a running game can still be harvested instead of being dropped silently.
/// </summary>
public sealed class ShareTolerantFileCopier : IShareTolerantFileCopier
{
    /// <summary>
    /// Opens <paramref name="source"/> with read, write and delete sharing and copies it to
    /// <paramref name="destination"/> (overwriting an existing file). Returns the bytes copied.
    /// </summary>
    public long Copy(string source, string destination)
    {
        // Sharing write and delete lets the open succeed while another process still writes to or
        // deletes the file; the copy shows its content at read time.
        using var input = new FileStream(
            source,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // FileMode.Create overwrites an earlier harvest's copy, and FileShare.None keeps others
        // out of the half-written file.
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
        // The output length is the count of bytes written, since the new file started empty.
        return output.Length;
    }
}
