/*
 * Covers licence parsing from two tool outputs. slmgr's /dli report is reached through
 * RecoveryService and a fake runner, and OSPP output is parsed directly by LicenseExtractor. Both
 * tests check the product name or key, the channel mapped to LicenseType, and the status mapped to
 * ActivationStatus.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Recovery;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Tests.Fakes;
using JaldeZo.Tests.Uninstaller;

namespace JaldeZo.Tests.Recovery;

public sealed class LicenseExtractorTests
{
    [Fact]
    public async Task RecoveryService_ReadsTheWindowsLicenceFromSpanishSlmgrOutput()
    {
        // The fake answers only cscript.exe, with Spanish-labelled lines; any other executable
        // gets empty output.
        var runner = new FakeProcessRunner { Handler = (file, _) => (0, file != "cscript.exe" ? "" :
            "Nombre: Windows(R), Professional edition\r\nDescripción: Windows(R) Operating System, OEM_DM channel\r\n" +
            "Clave de producto parcial: 3V66T\r\nEstado de la licencia: con licencia\r\n") };
        var service = new RecoveryService(runner, new CbsLogParser(), new DismOutputParser(), new LicenseExtractor(),
            new FakeRegistry(), new FileSystemAccessor());

        var info = (await service.ExtractLicensesAsync())[0];

        // The first call must run the slmgr script with /dli, so its arguments end with the quoted
        // script path followed by that switch.
        Assert.EndsWith("slmgr.vbs\" /dli", runner.Calls[0].Arguments);
        // The OEM_DM channel maps to Oem and the Spanish "con licencia" status maps to Activated.
        Assert.Equal(("Windows(R), Professional edition", "3V66T", LicenseType.Oem, ActivationStatus.Activated),
            (info.ProductName, info.ProductKey, info.Type, info.ActivationStatus));
    }

    [Fact]
    public void Ospp_EachProductBlockIsOneLicence_AndUnlicensedIsNotActivated()
    {
        // Lines of dashes split the output into blocks. The Processing and Exiting banners contain
        // no LICENSE NAME and yield no licence, which leaves two licences.
        var output = string.Join("\n",
            "---Processing--------------------------",
            "---------------------------------------",
            "LICENSE NAME: Office 16, Office16ProPlusVL_KMS_Client edition",
            "LICENSE DESCRIPTION: Office 16, VOLUME_KMSCLIENT channel",
            "LICENSE STATUS:  ---LICENSED---",
            "Last 5 characters of installed product key: WFG99",
            "---------------------------------------",
            "LICENSE NAME: Office 16, Office16VisioProR_Retail edition",
            "LICENSE DESCRIPTION: Office 16, RETAIL channel",
            "LICENSE STATUS:  ---UNLICENSED---",
            "---------------------------------------",
            "---Exiting-----------------------------");

        var licences = new LicenseExtractor().ParseOfficeOsppOutput(output);

        Assert.Equal(2, licences.Count);
        Assert.Equal((LicenseType.Volume, ActivationStatus.Activated, "WFG99"), (licences[0].Type, licences[0].ActivationStatus, licences[0].ProductKey));
        // VOLUME_KMSCLIENT maps to Volume and RETAIL to Retail, while UNLICENSED becomes
        // NotActivated; the second block has no key line at all.
        Assert.Equal((LicenseType.Retail, ActivationStatus.NotActivated), (licences[1].Type, licences[1].ActivationStatus));
    }
}
