/*
 * Shows and edits two display settings of a connected device, its identifier and its decimal
 * precision, but only when the session's profile reports a QiHmi device and the session has a
 * connection. Page activation, session rebinding and outside refresh requests all lead to
 * RefreshPageAsync, which reads both values, caches them and writes them into the controls. Edits
 * go through the name box's commit handler or the combo's selection change, which write to the
 * device and then reread it. The _isLoadingFields and _isSavingField flags stop code-driven
 * control updates and overlapping saves from starting more writes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BriveRen.Models;
using BriveRen.Services;

namespace BriveRen.Settings;

public partial class HmiDisplaySettingsPage : UserControl, ISensorSettingsAware
{
    private DeviceSession? _session;
    private bool _isPageActive;
    /// <summary>
    /// Set while code fills the controls, so the change handlers ignore the events this raises.
    /// </summary>
    private bool _isLoadingFields;
    /// <summary>
    /// Set for the length of a write. It blocks a second write while the fields stay disabled.
    /// </summary>
    private bool _isSavingField;
    /// <summary>
    /// These are the last values read from the device, or null after a clear. They let a handler
    /// skip a write that changes nothing.
    /// </summary>
    private string? _loadedHmiName;
    private int? _loadedDecimalPrecision;

    public HmiDisplaySettingsPage()
    {
        InitializeComponent();
        DecimalPrecisionCombo.ItemsSource = new[] { 1, 2, 3 };
    }

    public void BindSession(DeviceSession? session)
    {
        // Only a different session object triggers a reload. Rebinding the same instance while
        // active does nothing.
        var sessionChanged = _session != session;
        _session = session;

        if (_isPageActive && sessionChanged)
            _ = RefreshPageAsync();
    }

    public void SetPageActive(bool isActive)
    {
        // Reloads only when the page goes from inactive to active, so repeated SetPageActive(true)
        // calls don't reread.
        var enteringPage = isActive && !_isPageActive;
        _isPageActive = isActive;

        if (enteringPage)
            _ = RefreshPageAsync();
    }

    public void RefreshFromDevice()
    {
        if (_isPageActive)
            _ = RefreshPageAsync();
    }

    private bool IsQiHmi => _session?.Profile.IsQiHmi == true && _session.Connection is not null;

    private async Task RefreshPageAsync()
    {
        var qiHmi = IsQiHmi;
        SetFieldsEnabled(qiHmi);
        if (!qiHmi)
        {
            ClearDisplay();
            return;
        }

        // A refresh that a rebind or clear overtook while it awaited leaves the fields to the newer
        // refresh.
        var session = _session!;
        try
        {
            var name = await SensorSettingsLoader.ReadIdentifierAsync(session.Connection!, session.Profile);
            var precision = await SensorMetadataLoader.LoadDecimalPrecisionAsync(session.Connection!, session.Profile);
            if (_session != session)
                return;

            _loadedHmiName = name;
            _loadedDecimalPrecision = precision;
            ApplyToFields();
        }
        catch (Exception ex)
        {
            if (_session != session)
                return;

            ClearDisplay();
            SetFieldsEnabled(false);
            MessageBox.Show(ex.Message, "Display", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ApplyToFields()
    {
        _isLoadingFields = true;
        // The dash placeholder is shown as an empty box, which the commit handler refuses to write
        // back as a name.
        HmiNameBox.Text = _loadedHmiName == null || _loadedHmiName == "—"
            ? string.Empty
            : _loadedHmiName;
        // With no precision read, the combo falls back to showing 2.
        DecimalPrecisionCombo.SelectedItem = _loadedDecimalPrecision ?? 2;
        _isLoadingFields = false;
    }

    private void ClearDisplay()
    {
        _loadedHmiName = null;
        _loadedDecimalPrecision = null;

        _isLoadingFields = true;
        HmiNameBox.Text = string.Empty;
        DecimalPrecisionCombo.SelectedItem = null;
        _isLoadingFields = false;
    }

    private void SetFieldsEnabled(bool enabled)
    {
        HmiNameBox.IsEnabled = enabled;
        DecimalPrecisionCombo.IsEnabled = enabled;
    }

    private async void HmiNameBox_OnCommit(object sender, RoutedEventArgs e)
    {
        if (_isLoadingFields || _isSavingField || _session == null)
            return;

        var newName = HmiNameBox.Text.Trim();
        // A blank entry is not written. The box goes back to the last read name, or stays blank if
        // none was read.
        if (string.IsNullOrWhiteSpace(newName))
        {
            if (_loadedHmiName != null)
                ApplyToFields();
            return;
        }

        // The comparison is ordinal and runs after trimming. For example, " Pump1 " against a
        // loaded "Pump1" skips the write.
        if (_loadedHmiName != null && string.Equals(_loadedHmiName, newName, StringComparison.Ordinal))
            return;

        _isSavingField = true;
        SetFieldsEnabled(false);
        try
        {
            await SensorSettingsLoader.WriteIdentifierAsync(_session.Connection!, _session.Profile, newName);
            await RefreshPageAsync();
        }
        catch (Exception ex)
        {
            if (_loadedHmiName != null)
                ApplyToFields();
            MessageBox.Show(ex.Message, "Display", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isSavingField = false;
            // Re-enables the fields only if the session still qualifies, since it may have changed
            // during the awaits.
            SetFieldsEnabled(IsQiHmi);
        }
    }

    private void HmiNameBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (sender is TextBox tb)
            {
                // Enter moves focus to the next control instead of being taken by the box.
                tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }
    }

    private async void DecimalPrecisionCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingFields || _isSavingField || _session == null)
            return;

        if (DecimalPrecisionCombo.SelectedItem is not int newValue)
            return;

        if (_loadedDecimalPrecision == newValue)
            return;

        // Captured so the write and the poller refresh use one session even if BindSession
        // replaces _session during the awaits.
        var session = _session;
        _isSavingField = true;
        SetFieldsEnabled(false);
        try
        {
            await SensorMetadataLoader.WriteDecimalPrecisionAsync(session.Connection!, newValue);
            // Lets the poller pick up the new precision before the page rereads it.
            if (session.SensorPoller != null)
                await session.SensorPoller.RefreshMetadataAsync();
            await RefreshPageAsync();
        }
        catch (Exception ex)
        {
            // Resets the combo to the last loaded precision, or to 2 if none was loaded.
            ApplyToFields();
            MessageBox.Show(ex.Message, "Display", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isSavingField = false;
            SetFieldsEnabled(IsQiHmi);
        }
    }
}
