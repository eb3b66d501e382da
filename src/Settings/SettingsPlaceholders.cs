/*
 * Shows an informational message box, owned by a given window, saying a device-settings-file
 * action arrives in a later update, and finds a control's hosting window.
 */
using System.Windows;

namespace BriveRen.Settings;

internal static class SettingsPlaceholders
{
    public static void ShowDeviceSettingsFilePlaceholder( Window owner, string actionLabel )
    {
        MessageBox.Show( owner, Localization.Loc.Format( "N0WillBeAvailableInAFutureUpdate", actionLabel ), Localization.Loc.Get( "DeviceSettingsFile" ), MessageBoxButton.OK, MessageBoxImage.Information );
    }

    public static Window? GetOwner( DependencyObject control )
    {
        return Window.GetWindow( control );
    }
}
