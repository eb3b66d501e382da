/*
 * Runs a firmware update of one device from a WPF window. SetTarget records the target and its
 * session, and the user picks an S19 image whose version string is read and checked against the
 * device's product line and identity; only a full match enables Start update. Starting asks the
 * host to pause workspace traffic through PrepareCommsForBootAsync, or pauses settings polling
 * when no callback is set. EstablishBootLoaderSessionAsync then either finds the boot loader
 * already active or sends a boot command (directly or through a pass-through bridge) and
 * reconnects to verify it, after which flash is erased and programmed with progress. The manual
 * buttons run the same steps one at a time and share one kept boot connection in the _manual
 * fields, which ReleaseManualBootSessionAsync tears down and the Closed handler releases.
 * Successful programming and a manual exit hand traffic back through ResumeWorkspaceCommsAsync.
 */
using System;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using BriveRen.Models;
using BriveRen.Localization;
using BriveRen.Services;

namespace BriveRen;

public partial class FirmwareUpdateWindow : Window
{
    /// <summary>
    /// Result of EstablishBootLoaderSessionAsync. It holds the connection now talking to the boot
    /// loader, whether the caller must dispose it, whether a pass-through bridge was enabled and
    /// must be disabled afterwards, and the boot version string used in status and audit text.
    /// </summary>
    private sealed class BootLoaderSession
    {
        public BootLoaderSession(DeviceConnection connection, bool ownsConnection, bool passThroughActive, string bootVersion)
        {
            Connection = connection;
            OwnsConnection = ownsConnection;
            PassThroughActive = passThroughActive;
            BootVersion = bootVersion;
        }

        public DeviceConnection Connection { get; }
        /// <summary>
        /// False only when the session's existing connection was reused because the boot loader
        /// already answered the probe; the caller must then leave disposal to the connection's
        /// owner.
        /// </summary>
        public bool OwnsConnection { get; }
        public bool PassThroughActive { get; }
        public string BootVersion { get; }
    }

    /// <summary>
    /// Mirrors the target's address. It is the key passed to the three host callbacks and appears
    /// in every audit line.
    /// </summary>
    private string? _ipAddress;
    private DeviceSession? _session;
    private FirmwareUpdateTarget? _firmwareTarget;
    private string? _selectedFirmwarePath;
    /// <summary>
    /// Holds the reported version or the em dash placeholder. RefreshCompatibilityUi treats the
    /// placeholder the same as a missing version.
    /// </summary>
    private string? _deviceFirmwareVersion;
    private string? _imageFirmwareVersion;
    /// <summary>
    /// Recomputed only by RefreshCompatibilityUi. It gates both the Start button and the Start
    /// click handler itself.
    /// </summary>
    private bool _firmwareIdentityMatch;
    /// <summary>
    /// These four fields describe one boot loader connection kept open between manual clicks. They
    /// are set together by EnsureManualBootConnectionAsync or the Enter boot handler and cleared
    /// together by ReleaseManualBootSessionAsync.
    /// </summary>
    private DeviceConnection? _manualBootConnection;
    private bool _manualBootConnectionOwned;
    private bool _manualPassThroughActive;
    private string? _manualBootVersion;
    /// <summary>
    /// Serializes manual actions. RunManualOperationAsync ignores a click while it is set, and
    /// UpdateManualButtonStates disables all four manual buttons.
    /// </summary>
    private bool _manualOperationInProgress;
    /// <summary>
    /// A text-based hint set by SetTarget and cleared after a manual exit. It lets Exit, Erase and
    /// Program be enabled before any manual connection exists, and it keeps Enter boot disabled.
    /// </summary>
    private bool _targetAppearsInBootLoader;

    public FirmwareUpdateWindow()
    {
        InitializeComponent();
        // Releasing on close means a manual boot connection that is still held gets its bridge
        // disabled and, if owned, disposed when the window goes away.
        Closed += FirmwareUpdateWindow_OnClosed;
    }

    public string? SelectedFirmwarePath => _selectedFirmwarePath;

    public string? TargetIpAddress => _ipAddress;

    /// <summary>Stops workspace polling/streaming before opening the command connection used to send the boot command.</summary>
    public Func<string, Task>? PrepareCommsForBootAsync { get; set; }

    /// <summary>Releases the workspace connection to the target after the boot command has been sent.</summary>
    public Func<string, Task>? ReleaseTargetConnectionAsync { get; set; }

    /// <summary>Restores polling/preview after programming completes or the boot loader is left.</summary>
    public Func<string, Task>? ResumeCommsAfterBootAsync { get; set; }

    /// <summary>
    /// Must be called before the window is useful. It resets progress, fills the target panel and
    /// recomputes compatibility and button state. A null or unsupported target clears the panel,
    /// disables browsing and starts releasing any manual session. A selected image path is kept, so
    /// the image is re-checked against the new device.
    /// </summary>
    public void SetTarget(FirmwareUpdateTarget? target, DeviceSession? session)
    {
        _firmwareTarget = target;
        _ipAddress = target?.IpAddress;
        _session = session;
        _targetAppearsInBootLoader = TargetAppearsInBootLoader(session, target);
        UpdateProgressBar.Value = 0;
        UpdateProgressBar.IsIndeterminate = false;

        if (target == null || !target.IsSupported)
        {
            TargetDeviceNameText.Text = Loc.Get("NoDeviceSelected");
            TargetDeviceAddressText.Text = "\u2014";
            TargetDeviceFirmwareText.Text = "\u2014";
            TargetDeviceConnectionText.Text = "\u2014";
            _deviceFirmwareVersion = null;
            BrowseFirmwareButton.IsEnabled = false;
            RefreshCompatibilityUi();
            // The discard lets SetTarget stay synchronous. The release continues without being
            // awaited and ends by refreshing the manual button state.
            _ = ReleaseManualBootSessionAsync();
            return;
        }

        TargetDeviceNameText.Text = DeviceTreeFactory.FormatDisplayName(target.DisplayName, target.FlashId);
        TargetDeviceAddressText.Text = target.IpAddress;
        // A missing version becomes the em dash, which RefreshCompatibilityUi later recognises as
        // having no device version.
        _deviceFirmwareVersion = target.FirmwareVersion ?? "\u2014";
        TargetDeviceFirmwareText.Text = _deviceFirmwareVersion;
        TargetDeviceConnectionText.Text = BuildConnectionSummary(target, session);
        BrowseFirmwareButton.IsEnabled = true;
        RefreshCompatibilityUi();
        UpdateManualButtonStates();
    }

    /// <summary>
    /// Picks one of four texts. With a live session, the gateway form is returned as is and the
    /// direct form gets the Connected suffix. Without one, either form gets the connect-on-start
    /// suffix, matching OpenCommandConnectionAsync opening its own connection in that case.
    /// </summary>
    private static string BuildConnectionSummary(FirmwareUpdateTarget target, DeviceSession? session)
    {
        // Comparing with true turns a null session or null connection into the not-connected
        // branch.
        if (session?.Connection?.IsConnected == true)
        {
            if (!string.IsNullOrWhiteSpace(target.GatewayDeviceName))
            {
                return Loc.Format("FirmwareUpdateGatewayConnection", target.IpAddress, target.GatewayDeviceName);
            }

            return Loc.Format("FirmwareUpdateDirectConnection", target.IpAddress) + " · " + Loc.Get("Connected");
        }

        if (!string.IsNullOrWhiteSpace(target.GatewayDeviceName))
        {
            return Loc.Format("FirmwareUpdateGatewayConnection", target.IpAddress, target.GatewayDeviceName) + " · " + Loc.Get("FirmwareUpdateConnectOnStart");
        }

        return Loc.Format("FirmwareUpdateDirectConnection", target.IpAddress) + " · " + Loc.Get("FirmwareUpdateConnectOnStart");
    }

    /// <summary>
    /// Lets the user choose an image file, reads its embedded version string, logs the choice
    /// together with the device version and target, and then re-evaluates compatibility. Cancelling
    /// the dialog leaves the previous selection and all state untouched.
    /// </summary>
    private void BrowseFirmwareButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.Get("SelectFirmwareImage"),
            Filter = Loc.Get("S19FirmwareOpenFilter"),
            CheckFileExists = true
        };

        // Reopens the dialog at the previously chosen file. An IOException from the path helpers
        // is swallowed, so the dialog still opens with its defaults.
        if (!string.IsNullOrWhiteSpace(_selectedFirmwarePath))
        {
            try
            {
                dialog.InitialDirectory = Path.GetDirectoryName(_selectedFirmwarePath);
                dialog.FileName = Path.GetFileName(_selectedFirmwarePath);
            }
            catch (IOException)
            {
            }
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _selectedFirmwarePath = dialog.FileName;
        SelectedFirmwareFileText.Text = dialog.FileName;
        SelectedFirmwareFileText.ToolTip = dialog.FileName;
        // A failed read leaves the image version null. RefreshCompatibilityUi reports that as a
        // read error, and Start stays disabled.
        if (Qi100FirmwareVersion.TryReadVerStringFromS19(_selectedFirmwarePath, out var imageVer, out _))
        {
            _imageFirmwareVersion = imageVer;
        }
        else
        {
            _imageFirmwareVersion = null;
        }

        WriteFirmwareAudit($"Firmware image selected: {dialog.FileName}; image={_imageFirmwareVersion ?? "\u2014"}; device={_deviceFirmwareVersion ?? "\u2014"}; target={_ipAddress ?? "\u2014"}");

        RefreshCompatibilityUi();
    }

    /// <summary>
    /// Runs a fixed order of checks and stops at the first failure: no image, unreadable image
    /// version, no device version, wrong product line, then identity match or mismatch. Each branch
    /// sets the status text, its colour and _firmwareIdentityMatch, and ends in
    /// UpdateStartButtonState, so Start is enabled only when every check passes.
    /// </summary>
    private void RefreshCompatibilityUi()
    {
        if (string.IsNullOrWhiteSpace(_selectedFirmwarePath))
        {
            ImageFirmwareVersionText.Text = "\u2014";
            FirmwareCompatibilityText.Text = Loc.Get("FirmwareCompatibilityPending");
            FirmwareCompatibilityText.Foreground = MutedBrush();
            _firmwareIdentityMatch = false;
            UpdateStartButtonState();
            return;
        }

        if (_imageFirmwareVersion == null)
        {
            ImageFirmwareVersionText.Text = "\u2014";
            // The file is read a second time only to get the error text, and the version result is
            // discarded. When no error text comes back, the pending message is used as the detail.
            _ = Qi100FirmwareVersion.TryReadVerStringFromS19(_selectedFirmwarePath, out _, out var s19Error);
            var detail = string.IsNullOrWhiteSpace(s19Error) ? Loc.Get("FirmwareCompatibilityPending") : s19Error;
            FirmwareCompatibilityText.Text = Loc.Format("FirmwareCompatibilityS19ReadError", detail);
            FirmwareCompatibilityText.Foreground = ErrorBrush();
            _firmwareIdentityMatch = false;
            UpdateStartButtonState();
            return;
        }

        ImageFirmwareVersionText.Text = _imageFirmwareVersion;
        ImageFirmwareVersionText.ToolTip = _imageFirmwareVersion;

        // The em dash placeholder from SetTarget counts as missing, so an unknown device version
        // can never enable an update.
        if (string.IsNullOrWhiteSpace(_deviceFirmwareVersion) || _deviceFirmwareVersion == "\u2014")
        {
            FirmwareCompatibilityText.Text = Loc.Get("FirmwareCompatibilityNoDeviceVersion");
            FirmwareCompatibilityText.Foreground = WarningBrush();
            _firmwareIdentityMatch = false;
            UpdateStartButtonState();
            return;
        }

        // Both identities are extracted up front because the match and the mismatch messages both
        // show them.
        var deviceIdentity = Qi100FirmwareVersion.ExtractProductIdentity(_deviceFirmwareVersion);
        var imageIdentity = Qi100FirmwareVersion.ExtractProductIdentity(_imageFirmwareVersion);

        // A null target or an image for another product line is rejected before identities are
        // compared. The message names both lines: the image is labelled as the sensor line when
        // IsQnProductLine accepts its version and as the HMI line otherwise.
        if (_firmwareTarget == null ||
            !Qi100FirmwareVersion.ImageMatchesTargetProductLine(_firmwareTarget.ProductLine, _imageFirmwareVersion))
        {
            _firmwareIdentityMatch = false;
            var connectedLine = _firmwareTarget == null
                ? Loc.Get("FirmwareUpdateProductLineUnknown")
                : Loc.Get(_firmwareTarget.ProductLineDisplayKey);
            var imageLine = Qi100FirmwareVersion.IsQnProductLine(_imageFirmwareVersion)
                ? Loc.Get("FirmwareUpdateProductLineQnSensor")
                : Loc.Get("FirmwareUpdateProductLineQiHmi");
            FirmwareCompatibilityText.Text = Loc.Format("FirmwareCompatibilityWrongProductLine", connectedLine, imageLine);
            FirmwareCompatibilityText.Foreground = ErrorBrush();
            UpdateStartButtonState();
            return;
        }

        // This is the only place where _firmwareIdentityMatch can become true.
        _firmwareIdentityMatch = Qi100FirmwareVersion.ProductIdentitiesMatch(_deviceFirmwareVersion, _imageFirmwareVersion);

        if (_firmwareIdentityMatch)
        {
            FirmwareCompatibilityText.Text = Loc.Format("FirmwareCompatibilityMatch", deviceIdentity, imageIdentity);
            FirmwareCompatibilityText.Foreground = SuccessBrush();
        }
        else
        {
            FirmwareCompatibilityText.Text = Loc.Format("FirmwareCompatibilityMismatch", deviceIdentity, imageIdentity);
            FirmwareCompatibilityText.Foreground = ErrorBrush();
        }

        UpdateStartButtonState();
    }

    /// <summary>
    /// Start needs a supported target with an address, a selected file and a matching identity. The
    /// manual buttons are refreshed here too because they depend on the same target state.
    /// </summary>
    private void UpdateStartButtonState()
    {
        StartUpdateButton.IsEnabled = _firmwareTarget is { IsSupported: true }
            && !string.IsNullOrWhiteSpace(_ipAddress)
            && !string.IsNullOrWhiteSpace(_selectedFirmwarePath)
            && _firmwareIdentityMatch;
        UpdateManualButtonStates();
    }

    /// <summary>
    /// Enter boot is offered only when no boot loader connection and no boot-mode hint exist, while
    /// Exit, Erase and Program need one of them. All four are off while a manual operation runs or
    /// the progress bar is indeterminate. Program also needs a chosen file, but it does not test
    /// _firmwareIdentityMatch.
    /// </summary>
    private void UpdateManualButtonStates()
    {
        var targetReady = _firmwareTarget is { IsSupported: true } && !string.IsNullOrWhiteSpace(_ipAddress);
        var busy = _manualOperationInProgress || UpdateProgressBar.IsIndeterminate;
        var hasManualBoot = _manualBootConnection?.IsConnected == true || _targetAppearsInBootLoader;

        ManualEnterBootButton.IsEnabled = targetReady && !busy && !hasManualBoot;
        ManualExitBootButton.IsEnabled = targetReady && !busy && hasManualBoot;
        ManualEraseButton.IsEnabled = targetReady && !busy && hasManualBoot;
        ManualProgramButton.IsEnabled = targetReady && !busy && hasManualBoot
            && !string.IsNullOrWhiteSpace(_selectedFirmwarePath);
    }

    /// <summary>
    /// Guesses boot mode from available data, checked in this order: the session profile flag, then
    /// marker phrases in the display name, then marker phrases in the firmware version, all
    /// case-insensitive. For example, a version containing " BL " with a space on each side counts,
    /// while "BL" inside a longer word does not.
    /// </summary>
    private static bool TargetAppearsInBootLoader(DeviceSession? session, FirmwareUpdateTarget? target)
    {
        if (session?.Profile.IsBootLoader == true)
        {
            return true;
        }

        if (target == null)
        {
            return false;
        }

        if (target.DisplayName.Contains("Boot Mode", StringComparison.OrdinalIgnoreCase)
            || target.DisplayName.Contains("Bootloader", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A missing version becomes empty, so each Contains check simply fails.
        var firmware = target.FirmwareVersion ?? string.Empty;
        if (firmware.Contains(" BL ", StringComparison.OrdinalIgnoreCase)
            || firmware.Contains("QI100 BL", StringComparison.OrdinalIgnoreCase)
            || firmware.Contains("QN100 BL", StringComparison.OrdinalIgnoreCase)
            || firmware.Contains("Boot Mode", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs the whole update in order: confirm, pause workspace traffic, enter and verify the boot
    /// loader, erase, program, report, then resume traffic. The guard re-checks the enable rule so
    /// that no click proceeds without a matching image. The bar reaches 20 after verification, 40
    /// after erase, 40 to 90 while programming and 100 at the end.
    /// </summary>
    private async void StartUpdateButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_firmwareTarget == null
            || string.IsNullOrWhiteSpace(_ipAddress)
            || string.IsNullOrWhiteSpace(_selectedFirmwarePath)
            || !_firmwareIdentityMatch)
        {
            return;
        }

        var routeObjectType = _firmwareTarget.EffectiveRouteObjectType;
        // These two values record whether a pass-through bridge has to be disabled in the finally
        // block.
        var passThroughEnabled = false;
        DeviceConnection? passThroughConnection = null;

        if (MessageBox.Show(
                this,
                Loc.Format("FirmwareUpdateConfirmBoot", _ipAddress, _deviceFirmwareVersion ?? "\u2014", _imageFirmwareVersion ?? "\u2014"),
                Loc.Get("FirmwareUpdate"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        WriteFirmwareAudit($"Firmware update started: target={_ipAddress}; device={_deviceFirmwareVersion}; image={_imageFirmwareVersion}; file={_selectedFirmwarePath}");

        // Without a host callback, settings polling is paused instead. A failure here aborts
        // before any control is locked or any boot connection is opened.
        try
        {
            if (PrepareCommsForBootAsync != null)
            {
                await PrepareCommsForBootAsync(_ipAddress);
            }
            else
            {
                SettingsPollingState.SetPaused(true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                Loc.Format("FirmwareUpdateBootFailed", ex.Message),
                Loc.Get("FirmwareUpdate"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return;
        }

        // The browse button's state is saved so the finally block can restore it whatever the
        // outcome.
        var previousBrowse = BrowseFirmwareButton.IsEnabled;

        StartUpdateButton.IsEnabled = false;
        BrowseFirmwareButton.IsEnabled = false;
        UpdateProgressBar.IsIndeterminate = true;

        DeviceConnection? bootConnection = null;
        var ownsBootConnection = false;

        try
        {
            // Passing updateStatus true lets session setup show the waiting message while the
            // device restarts into its boot loader.
            var boot = await EstablishBootLoaderSessionAsync(updateStatus: true);
            bootConnection = boot.Connection;
            ownsBootConnection = boot.OwnsConnection;
            passThroughEnabled = boot.PassThroughActive;
            // Only a pass-through session is remembered for disabling, because a direct session
            // has no bridge to undo.
            if (boot.PassThroughActive)
            {
                passThroughConnection = boot.Connection;
            }

            var bootVersion = boot.BootVersion;

            FirmwareCompatibilityText.Text = Loc.Format("FirmwareUpdateBootLoaderVerified", bootVersion);
            FirmwareCompatibilityText.Foreground = SuccessBrush();
            UpdateProgressBar.IsIndeterminate = false;
            UpdateProgressBar.Value = 20;

            // The progress callback shows only lines that contain Erase, ignoring case. It updates
            // the status text through Dispatcher.Invoke so the change runs on the UI thread.
            await Qi100BootloaderClient.EraseApplicationFlashAsync(
                bootConnection,
                CancellationToken.None,
                onProgressLine: line =>
                {
                    if (line.Contains("Flash Block Erase", StringComparison.OrdinalIgnoreCase)
                        || line.Contains("Erase", StringComparison.OrdinalIgnoreCase))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            FirmwareCompatibilityText.Text = line;
                            FirmwareCompatibilityText.Foreground = MutedBrush();
                        });
                    }
                },
                routeObjectType: routeObjectType);

            UpdateProgressBar.Value = 40;
            FirmwareCompatibilityText.Text = Loc.Get("FirmwareUpdateProgramming");
            FirmwareCompatibilityText.Foreground = MutedBrush();

            // Each report maps records sent into the 40 to 90 band. For example, 30 of 120 records
            // gives 40 + 50 × 30 / 120 = 52.5.
            var progress = new Progress<Qi100ProgramProgress>(p =>
            {
                Dispatcher.Invoke(() =>
                {
                    // A zero total leaves the bar unchanged, since dividing by it would give an
                    // infinite or NaN value.
                    if (p.RecordsTotal > 0)
                    {
                        UpdateProgressBar.Value = 40 + (50.0 * p.RecordsSent / p.RecordsTotal);
                    }

                    FirmwareCompatibilityText.Text = Loc.Format(
                        "FirmwareUpdateProgrammingProgress",
                        p.RecordsSent,
                        p.RecordsTotal);
                    FirmwareCompatibilityText.Foreground = MutedBrush();
                });
            });

            await Qi100BootloaderClient.ProgramS19FileAsync(
                bootConnection,
                _selectedFirmwarePath,
                progress,
                CancellationToken.None,
                routeObjectType);

            UpdateProgressBar.Value = 100;
            FirmwareCompatibilityText.Text = Loc.Format("FirmwareUpdateProgrammingComplete", bootVersion);
            FirmwareCompatibilityText.Foreground = SuccessBrush();

            WriteFirmwareAudit($"Firmware update: programmed {_selectedFirmwarePath} at {_ipAddress} ({bootVersion})");

            MessageBox.Show(
                this,
                Loc.Format("FirmwareUpdateProgrammingComplete", bootVersion),
                Loc.Get("FirmwareUpdate"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // This call is skipped after a failure, so workspace traffic then stays as
            // PrepareCommsForBootAsync or the polling pause left it.
            await ResumeWorkspaceCommsAsync();
        }
        catch (Exception ex)
        {
            FirmwareCompatibilityText.Text = ex.Message;
            FirmwareCompatibilityText.Foreground = ErrorBrush();

            MessageBox.Show(
                this,
                Loc.Format("FirmwareUpdateBootFailed", ex.Message),
                Loc.Get("FirmwareUpdate"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // The bridge is disabled before disposal because the connection must still be open to
            // do it. The connection's own PassThroughBridgeActive flag is passed as the last
            // argument, and passThroughEnabled is cleared only when disabling reports success.
            if (passThroughEnabled && passThroughConnection != null)
            {
                var disabled = await Qi100HmiPassThroughBridge.TryDisableAsync(
                    passThroughConnection,
                    CancellationToken.None,
                    _firmwareTarget.PassThroughTcpComIndex,
                    passThroughConnection.PassThroughBridgeActive);
                if (disabled)
                {
                    passThroughEnabled = false;
                }
            }

            // Only a connection this run owns is disposed. A reused session connection stays with
            // its owner.
            if (ownsBootConnection && bootConnection != null)
            {
                await bootConnection.DisposeAsync();
            }

            // Runs on every outcome so the window becomes usable again. UpdateStartButtonState
            // also refreshes the manual buttons.
            UpdateProgressBar.IsIndeterminate = false;
            BrowseFirmwareButton.IsEnabled = previousBrowse;
            UpdateStartButtonState();
        }
    }

    /// <summary>
    /// Returns a session connected to a verified boot loader, and throws when no target or address
    /// is set. With pass-through, it enables the bridge on the command connection, sends the boot
    /// command, closes the command connection if owned, lets the host release its own connection,
    /// then reconnects and verifies with the bridge options. Without pass-through, it first probes
    /// and returns the command connection itself if the boot loader already answers. Otherwise it
    /// sends the boot command, closes, releases and reconnects the same way without bridge options.
    /// </summary>
    private async Task<BootLoaderSession> EstablishBootLoaderSessionAsync(bool updateStatus)
    {
        if (_firmwareTarget == null || string.IsNullOrWhiteSpace(_ipAddress))
        {
            throw new InvalidOperationException(Loc.Get("NoDeviceSelected"));
        }

        var routeObjectType = _firmwareTarget.EffectiveRouteObjectType;
        var usePassThrough = _firmwareTarget.UsePassThroughBridge;

        // Bridge options exist only for pass-through. The direct path passes null to
        // ConnectAndVerifyAsync instead.
        Qi100PassThroughBridgeOptions? bridgeOptions = usePassThrough
            ? new Qi100PassThroughBridgeOptions(
                _firmwareTarget.PassThroughTcpComIndex,
                _firmwareTarget.PassThroughSensorComIndex)
            : null;

        var (appConnection, ownsAppConnection) = await OpenCommandConnectionAsync();

        if (usePassThrough)
        {
            await EnablePassThroughAsync(appConnection, ownsAppConnection);

            var passThroughBootCommand = _firmwareTarget.FormatCommand("boot");
            AppConsole.LogApplication($"Sending boot command (pass-through) to {_ipAddress}: {passThroughBootCommand.TrimEnd('\r', '\n')}");
            // A timeout or IOException is expected once the boot command makes the device restart.
            // Either one is only logged and the sequence goes on to verification; any other
            // exception propagates to the caller.
            try
            {
                var bootResponse = await appConnection.SendCommandAsync(passThroughBootCommand, CancellationToken.None, false);
                var cleaned = bootResponse.TrimEnd('\r', '\n');
                // A blank reply or a lone prompt character is not logged.
                if (!string.IsNullOrWhiteSpace(cleaned) && cleaned != ">")
                {
                    AppConsole.LogApplication($"Boot command (pass-through) response: {cleaned}");
                }
            }
            catch (TimeoutException)
            {
                AppConsole.LogApplication("Boot command sent via pass-through; no response (sensor may have reset).");
            }
            catch (IOException)
            {
                AppConsole.LogApplication("Boot command sent via pass-through; connection closed.");
            }
            finally
            {
                // Closing in finally releases an owned command connection even when sending
                // throws. Clearing the flag records that the connection is gone.
                if (ownsAppConnection)
                {
                    await appConnection.DisposeAsync();
                    ownsAppConnection = false;
                }
            }

            if (ReleaseTargetConnectionAsync != null)
            {
                await ReleaseTargetConnectionAsync(_ipAddress);
            }

            // The status update goes through Dispatcher.InvokeAsync so that it reaches the UI
            // thread after the preceding awaits.
            if (updateStatus)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    FirmwareCompatibilityText.Text = Loc.Get("FirmwareUpdateWaitingForBootLoader");
                    FirmwareCompatibilityText.Foreground = MutedBrush();
                });
            }

            AppConsole.LogApplication($"Verifying sensor boot loader at {_ipAddress} (pass-through)…");
            var (sensorConnection, sensorBootVersion) = await Qi100BootloaderClient.ConnectAndVerifyAsync(
                _ipAddress,
                CancellationToken.None,
                _imageFirmwareVersion,
                routeObjectType,
                bridgeOptions);

            // The pass-through session always owns its new connection and is marked bridge-active,
            // so the caller must both disable the bridge and dispose the connection.
            return new BootLoaderSession(sensorConnection, ownsConnection: true, passThroughActive: true, sensorBootVersion);
        }

        // Probing first keeps a boot command from being sent to a device that already answers from
        // its boot loader.
        var bootLoaderProbe = await Qi100BootloaderClient.ProbeBootLoaderAsync(appConnection, CancellationToken.None, routeObjectType);
        if (bootLoaderProbe.InBootLoader)
        {
            AppConsole.LogApplication($"Boot loader already active at {_ipAddress}; skipping boot command (X1 probe).");
            // When the probe gives no version, a default derived from the image version is used
            // instead.
            var bootVersion = bootLoaderProbe.BootVersion
                              ?? Qi100FirmwareVersion.DefaultBootVersionString(_imageFirmwareVersion);
            // The command connection is handed on as the boot connection, so its ownership flag is
            // passed through unchanged: a reused session connection comes back as not owned.
            return new BootLoaderSession(appConnection, ownsAppConnection, passThroughActive: false, bootVersion);
        }

        var bootCommand = _firmwareTarget.FormatCommand("boot");
        AppConsole.LogApplication($"Sending boot command to {_ipAddress}: {bootCommand.TrimEnd('\r', '\n')}");
        try
        {
            var bootResponse = await appConnection.SendCommandAsync(bootCommand, CancellationToken.None, true);
            var cleaned = bootResponse.TrimEnd('\r', '\n');
            // Replies containing Resetting, blank replies and a bare prompt are treated as normal
            // and are not logged.
            if (!cleaned.Contains("Resetting", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(cleaned)
                && cleaned != ">")
            {
                AppConsole.LogApplication($"Boot command response: {cleaned}");
            }
        }
        catch (TimeoutException)
        {
            AppConsole.LogApplication("Boot command sent; no response (device may have reset).");
        }
        catch (IOException)
        {
            AppConsole.LogApplication("Boot command sent; connection closed (device resetting).");
        }
        finally
        {
            if (ownsAppConnection)
            {
                await appConnection.DisposeAsync();
                ownsAppConnection = false;
            }
        }

        if (ReleaseTargetConnectionAsync != null)
        {
            await ReleaseTargetConnectionAsync(_ipAddress);
        }

        if (updateStatus)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                FirmwareCompatibilityText.Text = Loc.Get("FirmwareUpdateWaitingForBootLoader");
                FirmwareCompatibilityText.Foreground = MutedBrush();
            });
        }

        AppConsole.LogApplication($"Verifying boot loader at {_ipAddress}…");
        var (bootConnection, bootGreeting) = await Qi100BootloaderClient.ConnectAndVerifyAsync(
            _ipAddress,
            CancellationToken.None,
            _imageFirmwareVersion,
            routeObjectType,
            null);

        return new BootLoaderSession(bootConnection, ownsConnection: true, passThroughActive: false, bootGreeting);
    }

    /// <summary>
    /// Returns the kept manual connection while it is still connected. Otherwise it pauses traffic,
    /// opens or borrows a command connection, enables the bridge if configured, and probes. It
    /// never sends a boot command, so a device not already in its boot loader leads to an exception
    /// asking the user to enter boot first. On success the connection is stored as the manual
    /// session.
    /// </summary>
    private async Task<DeviceConnection> EnsureManualBootConnectionAsync()
    {
        if (_manualBootConnection?.IsConnected == true)
        {
            return _manualBootConnection;
        }

        if (_firmwareTarget == null || string.IsNullOrWhiteSpace(_ipAddress))
        {
            throw new InvalidOperationException(Loc.Get("NoDeviceSelected"));
        }

        if (PrepareCommsForBootAsync != null)
        {
            await PrepareCommsForBootAsync(_ipAddress);
        }
        else
        {
            SettingsPollingState.SetPaused(true);
        }

        var routeObjectType = _firmwareTarget.EffectiveRouteObjectType;
        var (appConnection, ownsAppConnection) = await OpenCommandConnectionAsync();

        if (_firmwareTarget.UsePassThroughBridge)
        {
            await EnablePassThroughAsync(appConnection, ownsAppConnection);
            // Recorded so that ReleaseManualBootSessionAsync knows it has to disable the bridge
            // when it tears this session down.
            _manualPassThroughActive = true;
        }

        var probe = await Qi100BootloaderClient.ProbeBootLoaderAsync(appConnection, CancellationToken.None, routeObjectType);
        if (!probe.InBootLoader)
        {
            // The bridge is disabled and an owned connection closed here because neither has yet
            // been stored in the manual fields, and no later release would reach them. Disabling
            // sends nothing when no bridge was enabled.
            await Qi100HmiPassThroughBridge.TryDisableAsync(
                appConnection,
                CancellationToken.None,
                _firmwareTarget.PassThroughTcpComIndex,
                throughBridge: true);
            _manualPassThroughActive = false;
            if (ownsAppConnection)
            {
                await appConnection.DisposeAsync();
            }

            throw new InvalidOperationException(Loc.Get("FirmwareUpdateManualNeedBootFirst"));
        }

        // A probe without a version keeps the previously known manual boot version.
        _manualBootVersion = probe.BootVersion ?? _manualBootVersion;
        _manualBootConnection = appConnection;
        _manualBootConnectionOwned = ownsAppConnection;
        UpdateManualButtonStates();
        return appConnection;
    }

    /// <summary>
    /// Undoes the manual session: it disables the bridge if one was enabled, disposes the
    /// connection only if this window opened it, then clears all manual fields and refreshes the
    /// buttons. When no connection is held, both steps are skipped, so repeated calls only clear
    /// the fields again.
    /// </summary>
    private async Task ReleaseManualBootSessionAsync()
    {
        if (_manualPassThroughActive && _manualBootConnection != null)
        {
            // Here throughBridge is requested explicitly, while the automatic update passes
            // the connection's bridge flag. Without a target, index 0 is used.
            await Qi100HmiPassThroughBridge.TryDisableAsync(
                _manualBootConnection,
                CancellationToken.None,
                _firmwareTarget?.PassThroughTcpComIndex ?? Qi100HmiPassThroughBridge.DefaultTcpComIndex,
                throughBridge: true);
        }

        if (_manualBootConnectionOwned && _manualBootConnection != null)
        {
            await _manualBootConnection.DisposeAsync();
        }

        _manualBootConnection = null;
        _manualBootConnectionOwned = false;
        _manualPassThroughActive = false;
        _manualBootVersion = null;
        UpdateManualButtonStates();
    }

    /// <summary>
    /// Wraps each manual action. A click while another action is running returns at once, and the
    /// busy flag is cleared in finally so the buttons come back even when the action throws.
    /// </summary>
    private async Task RunManualOperationAsync(Func<Task> operation)
    {
        if (_manualOperationInProgress)
        {
            return;
        }

        _manualOperationInProgress = true;
        UpdateManualButtonStates();
        try
        {
            await operation();
        }
        finally
        {
            _manualOperationInProgress = false;
            UpdateManualButtonStates();
        }
    }

    /// <summary>
    /// Forces a fresh boot loader session. It pauses traffic, releases any held manual session, and
    /// runs the same setup as the automatic update without status messages, keeping the result in
    /// the manual fields. On failure the manual session is released again so the manual fields are
    /// cleared.
    /// </summary>
    private async void ManualEnterBootButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_firmwareTarget == null)
        {
            return;
        }

        await RunManualOperationAsync(async () =>
        {
            try
            {
                if (PrepareCommsForBootAsync != null)
                {
                    // The null-forgiving operator relies on UpdateManualButtonStates, which
                    // enables this button only when an address is set.
                    await PrepareCommsForBootAsync(_ipAddress!);
                }
                else
                {
                    SettingsPollingState.SetPaused(true);
                }

                await ReleaseManualBootSessionAsync();
                var boot = await EstablishBootLoaderSessionAsync(updateStatus: false);
                _manualBootConnection = boot.Connection;
                _manualBootConnectionOwned = boot.OwnsConnection;
                _manualPassThroughActive = boot.PassThroughActive;
                _manualBootVersion = boot.BootVersion;

                FirmwareCompatibilityText.Text = Loc.Format("FirmwareUpdateManualEnterBootDone", boot.BootVersion);
                FirmwareCompatibilityText.Foreground = SuccessBrush();
                WriteFirmwareAudit($"Manual enter boot: {_ipAddress} ({boot.BootVersion})");
            }
            catch (Exception ex)
            {
                FirmwareCompatibilityText.Text = ex.Message;
                FirmwareCompatibilityText.Foreground = ErrorBrush();
                MessageBox.Show(this, ex.Message, Loc.Get("FirmwareUpdateEnterBoot"), MessageBoxButton.OK, MessageBoxImage.Warning);
                await ReleaseManualBootSessionAsync();
            }
        });
    }

    /// <summary>
    /// Uses the kept manual connection, or a freshly probed one, to leave the boot loader. It then
    /// releases the session, drops the boot-mode hint so Enter boot becomes available again, and
    /// resumes workspace traffic.
    /// </summary>
    private async void ManualExitBootButton_OnClick(object sender, RoutedEventArgs e)
    {
        await RunManualOperationAsync(async () =>
        {
            try
            {
                var connection = await EnsureManualBootConnectionAsync();
                var routeObjectType = _firmwareTarget?.EffectiveRouteObjectType;
                await Qi100BootloaderClient.ExitBootLoaderAsync(connection, CancellationToken.None, routeObjectType);
                await ReleaseManualBootSessionAsync();
                _targetAppearsInBootLoader = false;
                await ResumeWorkspaceCommsAsync();

                FirmwareCompatibilityText.Text = Loc.Get("FirmwareUpdateManualExitBootDone");
                FirmwareCompatibilityText.Foreground = SuccessBrush();
                WriteFirmwareAudit($"Manual exit boot: {_ipAddress}");
            }
            catch (Exception ex)
            {
                FirmwareCompatibilityText.Text = ex.Message;
                FirmwareCompatibilityText.Foreground = ErrorBrush();
                MessageBox.Show(this, ex.Message, Loc.Get("FirmwareUpdateExitBoot"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });
    }

    /// <summary>
    /// Erases flash over the manual boot connection. Unlike the automatic path, every progress line
    /// is shown, not only lines mentioning erase.
    /// </summary>
    private async void ManualEraseButton_OnClick(object sender, RoutedEventArgs e)
    {
        await RunManualOperationAsync(async () =>
        {
            try
            {
                var connection = await EnsureManualBootConnectionAsync();
                var routeObjectType = _firmwareTarget?.EffectiveRouteObjectType;
                UpdateProgressBar.IsIndeterminate = true;
                // The indeterminate bar counts as busy in UpdateManualButtonStates, so this call
                // keeps the manual buttons disabled while the erase runs.
                UpdateManualButtonStates();

                await Qi100BootloaderClient.EraseApplicationFlashAsync(
                    connection,
                    CancellationToken.None,
                    onProgressLine: line =>
                    {
                        Dispatcher.Invoke(() => FirmwareCompatibilityText.Text = line);
                    },
                    routeObjectType: routeObjectType);

                UpdateProgressBar.IsIndeterminate = false;
                // The value 40 is the point where the automatic update starts programming, so a
                // following Program click continues the bar from there.
                UpdateProgressBar.Value = 40;
                FirmwareCompatibilityText.Text = Loc.Get("FirmwareUpdateEraseReady");
                FirmwareCompatibilityText.Foreground = SuccessBrush();
                WriteFirmwareAudit($"Manual erase flash: {_ipAddress}");
            }
            catch (Exception ex)
            {
                // The bar is reset on failure as well, since an indeterminate bar would keep the
                // manual buttons marked busy after the operation ends.
                UpdateProgressBar.IsIndeterminate = false;
                FirmwareCompatibilityText.Text = ex.Message;
                FirmwareCompatibilityText.Foreground = ErrorBrush();
                MessageBox.Show(this, ex.Message, Loc.Get("FirmwareUpdateEraseFlash"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });
    }

    /// <summary>
    /// Programs the selected file over the manual boot connection, using the same 40 to 90 progress
    /// band as the automatic update, then releases the manual session and resumes traffic. No erase
    /// is issued by this handler.
    /// </summary>
    private async void ManualProgramButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_selectedFirmwarePath))
        {
            return;
        }

        await RunManualOperationAsync(async () =>
        {
            try
            {
                var connection = await EnsureManualBootConnectionAsync();
                var routeObjectType = _firmwareTarget?.EffectiveRouteObjectType;
                UpdateProgressBar.Value = 40;
                FirmwareCompatibilityText.Text = Loc.Get("FirmwareUpdateProgramming");

                var progress = new Progress<Qi100ProgramProgress>(p =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (p.RecordsTotal > 0)
                        {
                            UpdateProgressBar.Value = 40 + (50.0 * p.RecordsSent / p.RecordsTotal);
                        }

                        FirmwareCompatibilityText.Text = Loc.Format(
                            "FirmwareUpdateProgrammingProgress",
                            p.RecordsSent,
                            p.RecordsTotal);
                    });
                });

                await Qi100BootloaderClient.ProgramS19FileAsync(
                    connection,
                    _selectedFirmwarePath,
                    progress,
                    CancellationToken.None,
                    routeObjectType);

                UpdateProgressBar.Value = 100;
                // The completion text uses the manual boot version first, then the image version,
                // then the literal word boot.
                var bootVersion = _manualBootVersion ?? _imageFirmwareVersion ?? "boot";
                FirmwareCompatibilityText.Text = Loc.Format("FirmwareUpdateProgrammingComplete", bootVersion);
                FirmwareCompatibilityText.Foreground = SuccessBrush();
                WriteFirmwareAudit($"Manual program: {_selectedFirmwarePath} at {_ipAddress}");

                await ReleaseManualBootSessionAsync();
                await ResumeWorkspaceCommsAsync();
            }
            catch (Exception ex)
            {
                FirmwareCompatibilityText.Text = ex.Message;
                FirmwareCompatibilityText.Foreground = ErrorBrush();
                MessageBox.Show(this, ex.Message, Loc.Get("FirmwareUpdateProgramImage"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });
    }

    /// <summary>
    /// The release is awaited so that disabling the bridge and disposing the connection run in
    /// order after the window closes.
    /// </summary>
    private async void FirmwareUpdateWindow_OnClosed(object? sender, EventArgs e)
    {
        await ReleaseManualBootSessionAsync();
    }

    /// <summary>
    /// Hands traffic back to the host when a callback and an address exist. Otherwise it just
    /// unpauses settings polling, and it does the same when the callback throws; that failure is
    /// logged and never reaches the caller.
    /// </summary>
    private async Task ResumeWorkspaceCommsAsync()
    {
        if (string.IsNullOrWhiteSpace(_ipAddress) || ResumeCommsAfterBootAsync == null)
        {
            SettingsPollingState.SetPaused(false);
            return;
        }

        try
        {
            await ResumeCommsAfterBootAsync(_ipAddress);
        }
        catch (Exception ex)
        {
            AppConsole.LogApplication($"Resume comms after boot failed: {ex.Message}");
            SettingsPollingState.SetPaused(false);
        }
    }

    /// <summary>
    /// Enables the target's bridge on a command connection; a failed enable still releases an owned
    /// connection.
    /// </summary>
    private async Task EnablePassThroughAsync(DeviceConnection connection, bool ownsConnection)
    {
        try
        {
            await Qi100HmiPassThroughBridge.EnableAsync(
                connection,
                CancellationToken.None,
                _firmwareTarget!.PassThroughTcpComIndex,
                _firmwareTarget.PassThroughSensorComIndex);
        }
        catch
        {
            if (ownsConnection)
            {
                await connection.DisposeAsync();
            }

            throw;
        }
    }

    /// <summary>
    /// Borrows the session's live connection when there is one and reports it as not owned.
    /// Otherwise it opens a new connection to _ipAddress on port 10001 and reports it as owned, so
    /// callers dispose only what was created here.
    /// </summary>
    private async Task<(DeviceConnection Connection, bool Owns)> OpenCommandConnectionAsync()
    {
        if (_session?.Connection.IsConnected == true)
        {
            return (_session.Connection, false);
        }

        var connection = new DeviceConnection();
        await connection.ConnectAsync(_ipAddress, AsciiProtocol.DefaultPort, default);
        return (connection, true);
    }

    /// <summary>
    /// Adds the signed-in user's username, or the display name when there is no username, to each
    /// audit line. When nobody is authenticated or the name is blank, the message is logged
    /// unchanged.
    /// </summary>
    private static void WriteFirmwareAudit(string message)
    {
        var actor = AuthSession.Current.IsAuthenticated
            ? AuthSession.Current.Username ?? AuthSession.Current.DisplayName
            : null;
        AppConsole.LogApplication(string.IsNullOrWhiteSpace(actor)
            ? message
            : $"{message}; user={actor}");
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Each of these helpers creates a new brush on every call instead of sharing one instance.
    /// </summary>
    private static Brush MutedBrush() => new SolidColorBrush(Color.FromRgb(0x5A, 0x68, 0x80));

    private static Brush SuccessBrush() => new SolidColorBrush(Color.FromRgb(0x1A, 0x6B, 0x3C));

    private static Brush WarningBrush() => new SolidColorBrush(Color.FromRgb(0x9A, 0x6B, 0x00));

    private static Brush ErrorBrush() => new SolidColorBrush(Color.FromRgb(0xB4, 0x26, 0x26));
}
