/*
 * Placeholder settings page that only loads its markup and has no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
using BriveRen.Localization;
using BriveRen.Services;
using BriveRen.Settings;

namespace BriveRen.Settings;

public partial class ProductionTestSettingsPage : UserControl
{
    public ProductionTestSettingsPage()
    {
        InitializeComponent();
    }
}
