using JaldeZo.Core.Models;
using JaldeZo.Services.Optimizer;
using JaldeZo.Services.Uninstaller;

namespace JaldeZo.Tests.Optimizer;

public sealed class StartupManagerServiceTests : TempFolderTest
{
    private const string UserRun = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public async Task DisablingAnEntryWritesStartupApprovedAndTheListReadsItBack()
    {
        Registry.SetValue(UserRun, "Discord", "\"C:\\Users\\a\\AppData\\Local\\Discord\\Update.exe\" --processStart Discord.exe");
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "Notas.lnk"), string.Empty);
        var service = new StartupManagerService(Registry, new FileSystemAccessor(), Folder, Path.Combine(Folder, "none"));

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
        Assert.NotNull(Registry.GetValue(UserRun, "Discord"));

        Assert.True(await service.ToggleStartupEntryAsync(discord, enable: true));
        Assert.True((await service.GetAllStartupEntriesAsync()).Single(e => e.Name == "Discord").IsEnabled);
    }
}
