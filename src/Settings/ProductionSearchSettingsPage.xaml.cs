/*
 * Lists up to 500 recent production log entries from the log store in a grid, and reloads them
 * when the page loads, whenever it becomes visible and when the refresh button is clicked. Every
 * row action works on the grid's selected item. A right-click first selects the row under the
 * pointer so the context menu acts on that row. Delete asks for confirmation and then reloads,
 * open-PDF finds the PDF next to the saved report and opens it through the shell, and a
 * double-click passes the entry's id to the hosting settings window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BriveRen.Localization;
using BriveRen.Services;

namespace BriveRen.Settings;

public partial class ProductionSearchSettingsPage : UserControl
{
    public ProductionSearchSettingsPage()
    {
        InitializeComponent();
        // Reloading on visibility picks up entries added while the page was hidden, and Loaded
        // covers the first display, so the list may load twice when the page is first shown.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                RefreshLogs();
            }
        };
        Loaded += (_, _) => RefreshLogs();
    }

    private void RefreshLogsButton_OnClick(object sender, RoutedEventArgs e)
    {
        RefreshLogs();
    }

    private void RefreshLogs()
    {
        try
        {
            var databasePath = ProductionLogSqliteStore.GetDatabasePath();
            // A null path means the store has no database location, so the grid is cleared instead
            // of keeping stale rows.
            if (databasePath is null)
            {
                LogsGrid.ItemsSource = null;
                LogsStatusText.Text = Loc.Get("SetTheTestDataFolderInProductionSettingsToLoad");
                return;
            }

            var logs = ProductionLogSqliteStore.GetRecentLogs(500);
            LogsGrid.ItemsSource = logs;
            // The count also picks the plural suffix: 1 log gives an empty suffix, and 3 logs give
            // "s".
            LogsStatusText.Text = logs.Count == 0
                ? Loc.Format("NoLogsYetSaveAWorksheetFromProduction", databasePath)
                : Loc.Format("N0Log1DoubleClickARowTo", logs.Count, logs.Count == 1 ? string.Empty : "s");
        }
        catch (Exception ex)
        {
            // Any failure clears the grid and shows the message instead of letting the exception
            // escape the event handler.
            LogsGrid.ItemsSource = null;
            LogsStatusText.Text = Loc.Format("CouldNotLoadLogs0", ex.Message);
        }
    }

    private void LogsGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        // ContainerFromElement walks up from the clicked element to its row. Clicks on headers or
        // empty space find no row and leave the selection unchanged.
        if (ItemsControl.ContainerFromElement(dataGrid, e.OriginalSource as DependencyObject) is DataGridRow row)
        {
            row.IsSelected = true;
        }
    }

    private void DeleteLogMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (LogsGrid.SelectedItem is not ProductionLogListItem log)
        {
            return;
        }

        // For example, customer "A" with serial "42" gives "A / 42", and a blank serial shows only
        // the customer.
        var label = string.IsNullOrWhiteSpace(log.SerialNo)
            ? log.Customer
            : log.Customer + " / " + log.SerialNo;
        var reportName = string.IsNullOrWhiteSpace(log.ReportFileName) ? Loc.Get("NoReportFile") : log.ReportFileName;
        if (MessageBox.Show(Window.GetWindow(this),
            Loc.Format("DeleteThisProductionLogEntry01ThisRemovesThe", label, reportName),
            Loc.Get("DeleteLogEntry"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The store's error text is shown when it has one. The list is reloaded only after a
        // successful delete.
        if (!ProductionLogSqliteStore.TryDeleteLog(log.Id, out var error))
        {
            MessageBox.Show(Window.GetWindow(this), error ?? Loc.Get("CouldNotDeleteTheLogEntry"), Loc.Get("DeleteLogEntry"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        RefreshLogs();
    }

    private void OpenPdfMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (LogsGrid.SelectedItem is not ProductionLogListItem log || string.IsNullOrWhiteSpace(log.ReportPath))
        {
            return;
        }

        // The PDF path is derived from the report's path, and a missing file is reported as
        // information, not as an error.
        var pdf = ProductionWorksheetPdfConverter.GetPdfPathForDocx(log.ReportPath);
        if (!File.Exists(pdf))
        {
            MessageBox.Show(Window.GetWindow(this), Loc.Format("ThePDFReportCouldNotBeFound0", pdf),
                Loc.Get("OpenReport"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the PDF in its associated viewer.
            Process.Start(new ProcessStartInfo
            {
                FileName = pdf,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), Loc.Format("CouldNotOpenThePDFReport0", ex.Message), Loc.Get("OpenReport"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void LogsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LogsGrid.SelectedItem is not ProductionLogListItem log)
        {
            return;
        }

        // A double-click does something only when the page is hosted in a SettingsWindow.
        if (Window.GetWindow(this) is SettingsWindow settingsWindow)
        {
            settingsWindow.LoadProductionLog(log.Id);
        }
    }
}
