/*
 * Saves, lists, reads and deletes production worksheet logs through ProductionSettingsStore and
 * ProductionLogSqliteStore, with the test-data folder set to a fresh temporary directory.
 */
using BriveRen.Services;
using Xunit;

namespace BriveRen.Tests;

/// <summary>
/// Tests in the AppData collection share the application-data folder and the static stores, and the
/// shared collection keeps them from running at the same time.
/// </summary>
[Collection("AppData")]
public class ProductionLogTests
{
    [Fact]
    public void InsertListReadAndDeleteLogs()
    {
        // A fresh folder gives an empty database, so the list below holds exactly the two logs
        // inserted here.
        var folder = Directory.CreateTempSubdirectory("briveren-production-").FullName;
        ProductionSettingsStore.SetTestDataFolder(folder);
        var report = Path.Combine(folder, "first.docx");
        // The PDF path is derived from the report path, so the test can check that deleting the
        // log removes the PDF too.
        var pdf = ProductionWorksheetPdfConverter.GetPdfPathForDocx(report);
        File.WriteAllText(report, "docx");
        File.WriteAllText(pdf, "pdf");

        var firstId = ProductionLogSqliteStore.Insert(new ProductionWorksheetReportData
        {
            Customer = "Acme",
            SerialNo = "42",
            StandardizeSlope = "1.01",
            Measurements = { new ProductionWorksheetMeasurementRow { Name = "Moisture", Value = "12.5", Unit = "%" } },
            Comments = "ok",
        }, report);
        var secondId = ProductionLogSqliteStore.Insert(
            new ProductionWorksheetReportData { Customer = "Beta" }, Path.Combine(folder, "second.docx"));

        // Logs are listed newest first, so the second insert comes before the first.
        Assert.Equal(new[] { secondId, firstId }, ProductionLogSqliteStore.GetRecentLogs().Select(log => log.Id));

        Assert.True(ProductionLogSqliteStore.TryGetLog(firstId, out var data, out _));
        Assert.Equal(("Acme", "42", "1.01", "ok"), (data!.Customer, data.SerialNo, data.StandardizeSlope, data.Comments));
        var row = Assert.Single(data.Measurements);
        Assert.Equal(("Moisture", "12.5", "%"), (row.Name, row.Value, row.Unit));

        // Deleting a log also deletes its report file and that report's PDF, as the next two
        // asserts check.
        Assert.True(ProductionLogSqliteStore.TryDeleteLog(firstId, out _));
        Assert.False(File.Exists(report));
        Assert.False(File.Exists(pdf));
        Assert.Equal(secondId, Assert.Single(ProductionLogSqliteStore.GetRecentLogs()).Id);
    }

    [Fact]
    public void NoFolderGivesNoDatabaseAndAnError()
    {
        // An empty folder leaves no database path. Reading a log then fails with an error message
        // instead of throwing.
        ProductionSettingsStore.SetTestDataFolder("");

        Assert.Null(ProductionLogSqliteStore.GetDatabasePath());
        Assert.False(ProductionLogSqliteStore.TryGetLog(1, out _, out var error));
        Assert.NotNull(error);
    }
}
