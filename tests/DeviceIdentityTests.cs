/*
 * Checks that DeviceIdentity.GetOrCreate returns the same 64-character lowercase hex id on
 * repeated calls, and writes and returns a new id when device.id holds anything else.
 */
using AutoPT.Infrastructure;

namespace AutoPT.Tests;

public class DeviceIdentityTests
{
    [Fact]
    public void KeepsOneIdAndReplacesACorruptFile()
    {
        var first = DeviceIdentity.GetOrCreate();
        Assert.Matches("^[0-9a-f]{64}$", first);
        Assert.Equal(first, DeviceIdentity.GetOrCreate());

        var path = Path.Combine(TestEnvironment.DataHome, "AutoPT", "device.id");
        File.WriteAllText(path, "not an id");
        var replaced = DeviceIdentity.GetOrCreate();

        Assert.Matches("^[0-9a-f]{64}$", replaced);
        Assert.NotEqual(first, replaced);
        Assert.Equal(replaced, File.ReadAllText(path));
    }
}
