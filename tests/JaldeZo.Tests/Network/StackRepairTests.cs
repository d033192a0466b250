/*
 * Tests DHCP restore and stack repair by recording the netsh and ipconfig calls that reach a
 * FakeProcessRunner. The route query is scripted either to return the active Ethernet adapter or
 * to fail.
 */
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Network;

public sealed class StackRepairTests
{
    [Fact]
    public async Task RestoreDhcp_RunsEveryStepOnTheActiveAdapter_AndReportsAFailedOne()
    {
        // Any command containing "ipv6" exits with 1, so only the IPv6 DNS step fails and the
        // result must name it.
        var runner = new FakeProcessRunner { Handler = (_, command) => command.Contains("Get-NetRoute")
            ? (0, OfflineProviders.ActiveEthernet)
            : (command.Contains("ipv6") ? 1 : 0, "") };

        var result = await OfflineProviders.Service(runner).RestoreDefaultDhcpAsync();

        Assert.False(result.Passed);
        Assert.Contains("DNS IPv6 automático falló", result.Details);
        // Skip(1) drops the adapter lookup; the remaining four calls must run in this order
        // against the adapter named Ethernet.
        Assert.Equal(
            ["netsh.exe interface ipv4 set address name=\"Ethernet\" source=dhcp",
             "netsh.exe interface ipv4 set dnsservers name=\"Ethernet\" source=dhcp",
             "netsh.exe interface ipv6 set dnsservers name=\"Ethernet\" source=dhcp",
             "ipconfig.exe /renew \"Ethernet\""],
            runner.Calls.Skip(1).Select(c => $"{c.FileName} {c.Arguments}"));
    }

    [Fact]
    public async Task Repair_ResetsFirewallOnlyWhenAsked_AndStillReportsAdapterStepsWithoutAdapter()
    {
        // The route query exits with 1, so no adapter is found, while every other command
        // succeeds.
        var runner = new FakeProcessRunner { Handler = (_, command) => (command.Contains("Get-NetRoute") ? 1 : 0, "") };

        var results = await OfflineProviders.Service(runner).RepairNetworkStackAsync(includeFirewallReset: true);

        // The test expects six results, with the last two failing instead of being left out.
        Assert.Equal([true, true, true, true, false, false], results.Select(r => r.Passed));
        Assert.Contains(("netsh.exe", "advfirewall reset"), runner.Calls.Select(c => (c.FileName, c.Arguments)));
    }
}
