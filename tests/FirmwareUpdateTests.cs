/*
 * Updates the device stand-in's firmware through Qi100BootloaderClient and Qi100FirmwareVersion in
 * the order FirmwareUpdateWindow calls them. ConnectAndVerifyAsync always dials port 10001, so each
 * test starts its own stand-in on 127.0.0.1:10001 and the tests share one collection.
 */
using System.Text;
using BriveRen.Services;
using BriveRen.StandIn;
using Xunit;

namespace BriveRen.Tests;

/// <summary>
/// StartTests also binds port 10001. Sharing this collection with it keeps xUnit from running them
/// at the same time.
/// </summary>
[Collection("DevicePort10001")]
public sealed class FirmwareUpdateTests : IDisposable
{
    private const string Host = "127.0.0.1";
    private readonly StandInDevice _device = new();

    public FirmwareUpdateTests() => _device.Start(AsciiProtocol.DefaultPort);

    public void Dispose() => _device.Dispose();

    [Fact]
    public async Task UpdatesHmiAndInfoShowsNewVersion()
    {
        var s19 = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.s19");
        // This is the S1 record body: a count of 23, a two-byte address, 16 text bytes and four
        // zero bytes. The count covers 2 address bytes + 16 text + 4 zeros + 1 checksum = 23, and
        // the first zero ends the version text.
        byte[] record = [23, 0xEF, 0xD0, .. Encoding.ASCII.GetBytes("QI100 HMI v1.2.3"), 0, 0, 0, 0];
        File.WriteAllLines(s19, ["S00600004844521B", $"S1{Convert.ToHexString(record)}{(byte)~record.Sum(b => b):X2}", "S9030000FC"]);
        Assert.True(Qi100FirmwareVersion.TryReadVerStringFromS19(s19, out var image, out _));
        Assert.Equal("QI100 HMI v1.2.3", image);
        Assert.True(Qi100FirmwareVersion.ImageMatchesTargetProductLine(FirmwareUpdateProductLine.QiHmi, image));
        // The running unit reports "QI100 HMI v1.0.0", and the image's identity must match it
        // before the update goes ahead.
        Assert.True(Qi100FirmwareVersion.ProductIdentitiesMatch((await ReadProfileAsync()).FirmwareVersion, image));

        // Entering boot drops the link, so ConnectAndVerifyAsync opens a new connection to the
        // boot loader.
        await EnterBootAsync(throughBridge: false);
        var (boot, bootVersion) = await Qi100BootloaderClient.ConnectAndVerifyAsync(Host, default, image);
        await using (boot)
        {
            Assert.Equal("QI100 BL v1.0", bootVersion);
            string? eraseLine = null;
            // The callback gets each erase line in turn. The last line it sees must be "Erase
            // Complete".
            await Qi100BootloaderClient.EraseApplicationFlashAsync(boot, default, line => eraseLine = line);
            Assert.Equal("Erase Complete", eraseLine);

            var reports = new List<Qi100ProgramProgress>();
            await Qi100BootloaderClient.ProgramS19FileAsync(boot, s19, new Collect(reports), default);
            // The file has three records, so RecordsTotal is 3. There is one report before any
            // record is sent and one after each of the three.
            Assert.Equal<(int, int)>([(0, 3), (1, 3), (2, 3), (3, 3)], reports.Select(p => (p.RecordsSent, p.RecordsTotal)));
            await Qi100BootloaderClient.ExitBootLoaderAsync(boot, default);
        }

        File.Delete(s19);
        // This new connection sees the version read from the programmed image, proving the
        // record's text reached the unit.
        Assert.Equal("QI100 HMI v1.2.3", (await ReadProfileAsync()).FirmwareVersion);
    }

    [Fact]
    public async Task SensorBootLoaderIsVerifiedThroughPassThroughBridge()
    {
        await EnterBootAsync(throughBridge: true);
        // The sensor is reached through the HMI's pass-through, so the boot loader version
        // reported is the sensor's, not the HMI's.
        var (boot, bootVersion) = await Qi100BootloaderClient.ConnectAndVerifyAsync(
            Host, default, "QN100 v2.0.0", passThroughBridge: Qi100HmiPassThroughBridge.DefaultOptions());
        await using (boot)
            Assert.Equal("QN100 BL v1.0", bootVersion);
    }

    [Fact]
    public void ImageOfOtherProductLineIsRefused()
    {
        Assert.False(Qi100FirmwareVersion.ImageMatchesTargetProductLine(FirmwareUpdateProductLine.QiHmi, "QN100 v2.0.0"));
        Assert.False(Qi100FirmwareVersion.ProductIdentitiesMatch("QI100 HMI v1.0.0", "QN100 v2.0.0"));
    }

    [Fact]
    public async Task EraseErrorCodeFailsErase()
    {
        // With code 3 set, the erase ends with the line "e3" instead of "Erase Complete".
        // EraseApplicationFlashAsync must turn that line into the error below.
        _device.EraseErrorCode = 3;
        await EnterBootAsync(throughBridge: false);
        // A plain connection is enough here, because the unit is already in its boot loader and
        // the erase is the first command sent.
        await using var boot = await ConnectAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Qi100BootloaderClient.EraseApplicationFlashAsync(boot, default));
        Assert.Contains("error code 3", ex.Message);
    }

    private static async Task<DeviceConnection> ConnectAsync()
    {
        var connection = new DeviceConnection();
        await connection.ConnectAsync(Host, AsciiProtocol.DefaultPort);
        return connection;
    }

    private static async Task<DeviceProfile> ReadProfileAsync()
    {
        await using var connection = await ConnectAsync();
        return DeviceProfile.FromInfo(AsciiProtocol.ParseInfoResponse(await connection.SendCommandAsync("info")));
    }

    /// <summary>The unit acknowledges boot and resets, dropping the link as the window expects.</summary>
    private static async Task EnterBootAsync(bool throughBridge)
    {
        await using var connection = await ConnectAsync();
        if (throughBridge)
            await Qi100HmiPassThroughBridge.EnableAsync(connection, default);
        await Assert.ThrowsAsync<IOException>(() => connection.SendCommandAsync("boot", skipAck: true));
        Assert.False(connection.IsConnected);
    }

    /// <summary>
    /// Reports are added synchronously, so the list is complete and in order when
    /// ProgramS19FileAsync returns. Progress&lt;T&gt; would post them to a context or the thread
    /// pool instead, and some could arrive after the await.
    /// </summary>
    private sealed class Collect(List<Qi100ProgramProgress> reports) : IProgress<Qi100ProgramProgress>
    {
        public void Report(Qi100ProgramProgress value) => reports.Add(value);
    }
}
