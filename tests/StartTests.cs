/*
 * Builds the device session and the firmware target as the main window does, against the device
 * stand-in; DeviceSession.ConnectAsync dials port 10001, so this shares the firmware tests' collection.
 */
using BriveRen.Models;
using BriveRen.Services;
using BriveRen.StandIn;
using Xunit;

namespace BriveRen.Tests;

[Collection("DevicePort10001")]
public sealed class StartTests
{
    [Fact]
    public async Task ConnectBuildsSessionAndFirmwareTarget()
    {
        using var device = new StandInDevice();
        device.Start(AsciiProtocol.DefaultPort);

        var session = await DeviceSession.ConnectAsync("127.0.0.1");
        await using (session.Connection)
        {
            Assert.True(session.Profile.IsQiHmi);
            Assert.NotNull(session.SensorPoller);

            var target = session.BuildFirmwareTarget();
            Assert.Equal(FirmwareUpdateProductLine.QiHmi, target.ProductLine);
            Assert.Equal(("127.0.0.1", "QI100 HMI v1.0.0"), (target.IpAddress, target.FirmwareVersion));
        }
    }
}
