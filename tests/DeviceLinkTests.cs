/*
 * Talks to the device stand-in, started in-process on a free 127.0.0.1 port, through
 * DeviceConnection and the sensor loaders; the timeout test uses a listener that never answers.
 */
using System.Net;
using System.Net.Sockets;
using BriveRen.Services;
using BriveRen.StandIn;
using Xunit;

namespace BriveRen.Tests;

public sealed class DeviceLinkTests : IAsyncLifetime
{
    private readonly StandInDevice _device = new();
    private readonly DeviceConnection _connection = new();

    /// <summary>
    /// Start() with no argument binds port 0 and returns the port it was given, so these tests need
    /// no fixed port and can run beside the tests pinned to port 10001.
    /// </summary>
    public Task InitializeAsync() => _connection.ConnectAsync("127.0.0.1", _device.Start());

    public async Task DisposeAsync()
    {
        await _connection.DisposeAsync();
        _device.Dispose();
    }

    [Fact]
    public async Task ReadsAndWritesSettingsAndLoadsMetadata()
    {
        var profile = DeviceProfile.FromInfo(AsciiProtocol.ParseInfoResponse(await _connection.SendCommandAsync("info")));
        Assert.True(profile.IsQiHmi);
        Assert.Equal((byte)10, SensorCommandHelper.GetSensorObjectType(profile));

        Assert.Equal("QI-100 Line 1", await SensorSettingsLoader.ReadIdentifierAsync(_connection, profile));
        await SensorSettingsLoader.WriteIdentifierAsync(_connection, profile, " Dryer 2 ");
        Assert.Equal("Dryer 2", await SensorSettingsLoader.ReadIdentifierAsync(_connection, profile));

        Assert.Equal(2, await SensorMetadataLoader.LoadDecimalPrecisionAsync(_connection, profile));
        await SensorMetadataLoader.WriteDecimalPrecisionAsync(_connection, 3);

        var metadata = await SensorMetadataLoader.LoadAsync(_connection, profile);
        Assert.Equal(3, metadata.DecimalPrecision);
        Assert.Equal(["Wheat", "Corn"], metadata.Products.Select(p => p.Name));
        Assert.Equal(["Moisture (% dry)", "Grain Temp (C)"], metadata.ValuePanels.Select(p => p.Title));
        Assert.Equal(12.5f, metadata.ValuePanels[0].Limits.Target);
        Assert.Equal((1, 2, true), (metadata.GateMode, metadata.OutputMode, metadata.DisplayStats));
    }

    [Fact]
    public async Task BangReplyIsReportedAndSurfacesAsProtocolError()
    {
        string? reported = null;
        // ??= keeps only the first report for "@Bccnt". Reports for other commands arrive while it
        // is still null and leave it null, so a stray report cannot mask the one checked below.
        EventHandler<DeviceCommsErrorEventArgs> handler = (_, e) => reported ??= e.Command == "@Bccnt" ? e.Response : null;
        DeviceCommsErrors.ErrorReported += handler;
        try
        {
            // Object 11 ("@B") is not attached, so the device answers "!1".
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => SensorMetadataLoader.ReadByteAsync(_connection, 11, "ccnt", default));
            Assert.Contains("Protocol error", ex.Message);
            Assert.Equal("!1", reported);
        }
        finally
        {
            // ErrorReported is a static event, so the handler is removed in finally. Otherwise it
            // would outlive the test and keep receiving other tests' reports.
            DeviceCommsErrors.ErrorReported -= handler;
        }
    }

    [Fact]
    public async Task SilentDeviceTimesOut()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using var connection = new DeviceConnection();
        await connection.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // Accepting the client and holding it open means the connection never sees the link close.
        // No reply ever comes, so the only way out is the 300 ms command timeout.
        using var silent = await listener.AcceptTcpClientAsync();

        await Assert.ThrowsAsync<TimeoutException>(() => connection.SendCommandAsync("info", commandTimeoutMs: 300));
    }
}
