/*
 * Checks that newly constructed driver-inventory records start empty: store info with no packages,
 * zero byte counts and no elevation; a package whose string and array members are non-null; and a
 * device with no problem and unknown status.
 */
using CydeLix.Engines.Drivers;

namespace CydeLix.Tests.Drivers;

/// <summary>
/// Pins the defaults of the model types the driver-inventory engine
/// commits to.
/// </summary>
public class DriverModelsTests
{
    [Fact]
    public void DriverStoreInfo_defaults_to_empty()
    {
        var info = new DriverStoreInfo();

        // Packages defaults to an empty collection, so callers can enumerate it without a null
        // check.
        Assert.Empty(info.Packages);
        Assert.Equal(0L, info.TotalBytes);
        Assert.Equal(0L, info.SupersededBytes);
        Assert.False(info.IsElevated);
    }

    [Fact]
    public void DriverPackage_defaults_keep_every_reference_member_non_null()
    {
        var package = new DriverPackage();

        Assert.NotNull(package.PublishedName);
        Assert.NotNull(package.OriginalName);
        Assert.NotNull(package.Provider);
        Assert.NotNull(package.ClassName);
        Assert.NotNull(package.Version);
        Assert.NotNull(package.StorePath);
        Assert.NotNull(package.Signer);
        // Devices is an array that defaults to empty, not null.
        Assert.NotNull(package.Devices);
    }

    [Fact]
    public void DeviceInfo_defaults_to_a_clean_device()
    {
        var device = new DeviceInfo();

        Assert.Equal(DeviceProblem.None, device.Problem);
        Assert.Equal(DeviceStatus.Unknown, device.Status);
        Assert.NotNull(device.InstanceId);
        Assert.NotNull(device.Name);
        Assert.NotNull(device.ClassName);
    }
}
