using JaldeZo.SafetyNet;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Optimizer;

/// <summary>Base for tests that need a temp folder (deleted afterwards) and fakes of the registry and the process runner.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected string Folder { get; } = Path.Combine(Path.GetTempPath(), "jaldezo-optimizer-" + Guid.NewGuid().ToString("N"));
    protected FakeRegistry Registry { get; } = new();
    protected FakeProcessRunner Runner { get; } = new();

    public void Dispose()
    {
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, recursive: true);
    }

    /// <summary>The journal the program uses, kept in the temp folder.</summary>
    protected FileRollbackJournal NewJournal() => new(Runner, Registry, directory: Folder);
}
