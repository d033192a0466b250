/*
 * Pins down how UninstallCommandParser splits an uninstall string into a program and its
 * arguments, with the existence check passed in as a delegate. The cases cover unquoted paths with
 * spaces, MSI install switches, refused input and Steam URIs.
 */
using JaldeZo.Services.Uninstaller;

namespace JaldeZo.Tests.Uninstaller;

public sealed class UninstallCommandParserTests
{
    /// <summary>
    /// No extension: the existing file is Uninstaller + ".exe", so the parser has to add .exe while
    /// it tries prefixes.
    /// </summary>
    private static readonly string Uninstaller = Path.Combine(Path.GetTempPath(), "Program Files (x86)", "Acme Disk", "unins000");

    private static bool Exists(string path) => path == Uninstaller + ".exe";

    [Fact]
    public void Parse_UnquotedPathWithSpaces_TakesTheExistingProgramAndKeepsTheArguments()
    {
        // The unquoted path has spaces in both "Program Files (x86)" and "Acme Disk"; only the
        // full prefix plus .exe exists.
        var result = UninstallCommandParser.Parse($"{Uninstaller} /SILENT /REMOVE", Exists);

        Assert.True(result.IsValid);
        Assert.Equal(Uninstaller + ".exe", result.Command!.FileName);
        Assert.Equal("/SILENT /REMOVE", result.Command.Arguments);

        // The main program beside its uninstaller is a shorter existing prefix; the uninstaller still runs.
        var app = Path.Combine(Path.GetDirectoryName(Uninstaller)!, "Acme");
        // Both "Acme.exe" and "Acme Uninstall.exe" exist; the longer match wins and leaves /S as
        // the only argument.
        var beside = UninstallCommandParser.Parse($"{app} Uninstall.exe /S", p => p == app + ".exe" || p == app + " Uninstall.exe");
        Assert.Equal(app + " Uninstall.exe", beside.Command!.FileName);
        Assert.Equal("/S", beside.Command.Arguments);
    }

    [Fact]
    public void Parse_MsiInstallSwitch_BecomesUninstall()
    {
        // The probe returns false for every path, yet msiexec is still accepted.
        var result = UninstallCommandParser.Parse("MsiExec.exe /I{11111111-2222-3333-4444-555555555555} /qn", _ => false);

        Assert.Equal("msiexec.exe", Path.GetFileName(result.Command!.FileName));
        // Only /I becomes /X; the product code and /qn stay as they were.
        Assert.Equal("/X{11111111-2222-3333-4444-555555555555} /qn", result.Command.Arguments);
    }

    [Theory]
    [InlineData("")]
    [InlineData(@"sub\unins000.exe /S")]
    [InlineData("\"/opt/missing/unins000.exe\" /S")]
    [InlineData("\"/opt/unclosed/unins000.exe /S")]
    public void Parse_EmptyRelativeMissingOrUnclosed_IsRefusedWithAReason(string command)
    {
        // Every probe fails, so nothing can be resolved from disk.
        var result = UninstallCommandParser.Parse(command, _ => false);

        Assert.False(result.IsValid);
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
    }

    [Fact]
    public void Parse_SteamEntry_CarriesTheAppIdAndUri()
    {
        var result = UninstallCommandParser.Parse(@"""C:\Program Files (x86)\Steam\steam.exe"" steam://uninstall/440", _ => false);

        Assert.Equal(440, result.Command!.SteamAppId);
        Assert.Equal("steam://uninstall/440", result.Command.Arguments);
        Assert.False(SteamUninstallUri.TryGetAppId("steam://run/570", out _));
    }
}
