using JaldeZo.Core.Models;
using JaldeZo.Services.Optimizer;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Optimizer;

public sealed class StartupManagerServiceTests : IDisposable
{
    private const string UserRun = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jaldezo-startup-" + Guid.NewGuid().ToString("N"));
    private readonly FakeRegistry _registry = new();

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task DisablingAnEntryWritesStartupApprovedAndTheListReadsItBack()
    {
        _registry.SetValue(UserRun, "Discord", "\"C:\\Users\\a\\AppData\\Local\\Discord\\Update.exe\" --processStart Discord.exe");
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "Notas.lnk"), string.Empty);
        var service = new StartupManagerService(_registry, new DiskFileSystem(), _folder, Path.Combine(_folder, "none"));

        var entries = await service.GetAllStartupEntriesAsync();
        var discord = Assert.Single(entries, e => e.Name == "Discord");
        Assert.True(discord.IsEnabled);
        Assert.Equal(StartupImpact.High, discord.Impact);
        Assert.Equal(@"C:\Users\a\AppData\Local\Discord\Update.exe", discord.FilePath);

        Assert.True(await service.ToggleStartupEntryAsync(discord, enable: false));
        var notes = Assert.Single(await service.GetAllStartupEntriesAsync(), e => e.Name == "Notas");
        Assert.True(await service.ToggleStartupEntryAsync(notes, enable: false));

        var after = await service.GetAllStartupEntriesAsync();
        Assert.All(after, e => Assert.False(e.IsEnabled));
        Assert.NotNull(_registry.GetValue(UserRun, "Discord"));

        Assert.True(await service.ToggleStartupEntryAsync(discord, enable: true));
        Assert.True((await service.GetAllStartupEntriesAsync()).Single(e => e.Name == "Discord").IsEnabled);
    }
}
