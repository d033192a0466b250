using JaldeZo.Core.Models;
using JaldeZo.Services.Recovery;

namespace JaldeZo.Tests.Recovery;

public sealed class LicenseExtractorTests
{
    [Fact]
    public void Slmgr_SpanishOutput_GivesNameChannelKeyAndStatus()
    {
        var info = new LicenseExtractor().ParseSlmgrOutput(
            "Nombre: Windows(R), Professional edition\r\nDescripción: Windows(R) Operating System, OEM_DM channel\r\n" +
            "Clave de producto parcial: 3V66T\r\nEstado de la licencia: con licencia\r\n");

        Assert.Equal(("Windows(R), Professional edition", "3V66T", LicenseType.Oem, ActivationStatus.Activated),
            (info.ProductName, info.ProductKey, info.Type, info.ActivationStatus));
    }

    [Fact]
    public void Ospp_EachProductBlockIsOneLicence_AndUnlicensedIsNotActivated()
    {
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
        Assert.Equal((LicenseType.Retail, ActivationStatus.NotActivated), (licences[1].Type, licences[1].ActivationStatus));
    }
}
