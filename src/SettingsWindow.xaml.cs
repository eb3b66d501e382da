/*
 * Hosts the settings pages, one tab each. Pages that show device values get the session and are
 * told when their tab is shown or left. A production log entry opened from the log list is shown
 * read-only: its fields and its measurement rows.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BriveRen.Models;
using BriveRen.Services;

namespace BriveRen;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    private IEnumerable<(TabItem Tab, ISensorSettingsAware Page)> AwarePages =>
        PagesTabs.Items.OfType<TabItem>()
            .Where(tab => tab.Content is ISensorSettingsAware)
            .Select(tab => (tab, (ISensorSettingsAware)tab.Content));

    public void BindSession(DeviceSession? session)
    {
        foreach (var (_, page) in AwarePages)
            page.BindSession(session);
    }

    private void PagesTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source != PagesTabs)
            return;
        foreach (var (tab, page) in AwarePages)
            page.SetPageActive(tab.IsSelected);
    }

    public void LoadProductionLog(long id)
    {
        if (!ProductionLogSqliteStore.TryGetLog(id, out var data, out var error) || data is null)
        {
            MessageBox.Show(this, error, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var text = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        new Window
        {
            Owner = this,
            Title = $"{Title} #{id}",
            Width = 600,
            Height = 500,
            Content = new TextBox { Text = text, IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        }.Show();
    }
}
