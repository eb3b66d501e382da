/*
 * Placeholder page that only loads its markup and has no behaviour.
 */
using System.Windows.Controls;

namespace BriveRen.Settings;

public partial class HmiFieldbusSettingsPage : UserControl
{
    public HmiFieldbusSettingsPage()
    {
        InitializeComponent();
    }
}
