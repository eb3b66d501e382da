/*
 * Shows the saved test data folder when the page loads, and saves it back when the text box loses
 * focus or a folder is picked in the browse dialog. Every save goes through the settings store and
 * then displays the store's current value, so the box shows what was stored rather than the raw
 * input. The loading flag suppresses the lost-focus save while the box is being filled from code.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BriveRen.Localization;
using BriveRen.Services;

namespace BriveRen.Settings;

public partial class ProductionSettingsPage : UserControl
{
    /// <summary>
    /// True only while LoadSettings fills the text box.
    /// </summary>
    private bool _isLoading;

    public ProductionSettingsPage()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadSettings();
    }

    private void LoadSettings()
    {
        _isLoading = true;
        try
        {
            var folder = ProductionSettingsStore.Current.TestDataFolder;
            TestDataFolderInput.Text = string.IsNullOrWhiteSpace(folder) ? string.Empty : folder;
            TestDataFolderInput.ToolTip = TestDataFolderInput.Text;
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void BrowseTestDataFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.Get("SelectTestDataFolder")
        };

        var folder = ProductionSettingsStore.Current.TestDataFolder;
        // Only an existing folder is used as the dialog's starting location; otherwise the dialog
        // uses its default.
        if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
        {
            dialog.InitialDirectory = folder;
        }

        // A cancelled dialog returns false, and nothing is saved.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        SaveFolder(dialog.FolderName);
    }

    private void TestDataFolderInput_OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        // The save runs on every focus loss, including when the text is unchanged or blank.
        SaveFolder(TestDataFolderInput.Text);
    }

    private void SaveFolder(string? folder)
    {
        ProductionSettingsStore.SetTestDataFolder(folder);
        TestDataFolderInput.Text = ProductionSettingsStore.Current.TestDataFolder;
        TestDataFolderInput.ToolTip = TestDataFolderInput.Text;
    }
}
