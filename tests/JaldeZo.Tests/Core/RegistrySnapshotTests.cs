using JaldeZo.Core.Models;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Core;

/// <summary>
/// Checks that RegistrySnapshot.Capture records a value's state before a change, and that Serialize
/// and Deserialize round-trip values by their kind name, using the in-memory FakeRegistry.
/// </summary>
public sealed class RegistrySnapshotTests
{
    private const string Key = @"HKCU\Software\Test";

    [Fact]
    public void CaptureRecordsTheOldValueAndItRoundTrips()
    {
        var registry = new FakeRegistry();
        registry.SetValue(Key, "Size", 42);

        // The name is passed as "size" while the stored name is "Size". FakeRegistry ignores case,
        // so the old 42 is found and recorded as a DWord.
        var entry = RegistrySnapshot.Capture(registry, "s1", Key, "size", 7);

        Assert.True(entry.ExistedBefore);
        Assert.False(entry.KeyCreated);
        Assert.Equal("DWord", entry.ValueKind);
        Assert.Equal(42, RegistrySnapshot.Deserialize(entry.ValueKind!, entry.OriginalValue));
    }

    [Fact]
    public void CaptureOfAMissingValueHasNothingToRestore()
    {
        // In an empty registry neither the key nor the value exists. The entry therefore expects
        // the key to be created and holds no original value to restore.
        var entry = RegistrySnapshot.Capture(new FakeRegistry(), "s1", Key, "Name", "x");

        Assert.False(entry.ExistedBefore);
        Assert.True(entry.KeyCreated);
        Assert.Null(entry.OriginalValue);
    }

    [Fact]
    public void MultiStringAndBinaryRoundTrip()
    {
        string[] lines = ["a", "b"];
        byte[] bytes = [1, 2, 255];

        // Each round trip goes through the kind name that KindOf gives, as Capture stores it, and
        // not through a fixed kind.
        Assert.Equal(lines, RegistrySnapshot.Deserialize(RegistrySnapshot.KindOf(lines), RegistrySnapshot.Serialize(lines)));
        Assert.Equal(bytes, RegistrySnapshot.Deserialize(RegistrySnapshot.KindOf(bytes), RegistrySnapshot.Serialize(bytes)));
    }
}
