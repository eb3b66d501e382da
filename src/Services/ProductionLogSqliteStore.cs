/*
 * Keeps one SQLite row per saved production worksheet report in a database file inside the
 * explorer directory, and serves those rows back as list items or full worksheets. Every public
 * operation takes the same process-wide lock, opens a new connection and runs the schema check
 * before touching the table, so the table is created, or given its later columns, on first use.
 * Insert and Update bind their values through one shared method, so both write the same columns
 * from the same worksheet fields. The read and delete methods return empty or false when the
 * database file is absent, so they never create it. Deleting a row also removes its report file
 * and companion PDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BriveRen.Services;

/// <summary>
/// One row of the production log list.
/// </summary>
public sealed class ProductionLogListItem
{
    public long Id { get; init; }
    /// <summary>
    /// Converted to local time from the stored UTC text by ParseSavedAt; unlike Date, it is set by
    /// the store, not typed on the worksheet.
    /// </summary>
    public DateTime SavedAt { get; init; }
    public string Customer { get; init; } = string.Empty;
    /// <summary>
    /// Worksheet date text from the UnitDate column, shown exactly as it was entered.
    /// </summary>
    public string Date { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string SerialNo { get; init; } = string.Empty;
    public string SensorFirmware { get; init; } = string.Empty;
    public string SalesJobRef { get; init; } = string.Empty;
    public string Destination { get; init; } = string.Empty;
    public string Application { get; init; } = string.Empty;
    public string LoggedInUser { get; init; } = string.Empty;
    public string ReportPath { get; init; } = string.Empty;

    public string ReportFileName =>
        !string.IsNullOrWhiteSpace(ReportPath) ? Path.GetFileName(ReportPath) : string.Empty;
}

public static class ProductionLogSqliteStore
{
    public const string DatabaseFileName = "production-logs.db";

    /// <summary>
    /// Serializes all database work within this process: every public method holds it from opening
    /// the connection until the last read.
    /// </summary>
    private static readonly object SyncRoot = new();

    /// <summary>
    /// Returns null when no test-data folder is configured. Unlike OpenConnection, it creates
    /// neither the folder nor the file.
    /// </summary>
    public static string? GetDatabasePath()
    {
        var dir = ProductionDataStore.GetExplorerDirectoryPath();
        return dir == null ? null : Path.Combine(dir, DatabaseFileName);
    }

    /// <summary>Inserts a worksheet log row after a DOCX report is saved.</summary>
    public static long Insert(ProductionWorksheetReportData data, string reportPath)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A blank path is rejected because ReportPath is NOT NULL and TryDeleteLog uses it to find
        // files to remove; the stored value is trimmed.
        if (string.IsNullOrWhiteSpace(reportPath))
        {
            throw new ArgumentException("Report path is required.", nameof(reportPath));
        }

        lock (SyncRoot)
        {
            using var connection = OpenConnection();
            // Runs on every connection; CREATE TABLE IF NOT EXISTS and the column probes do
            // nothing once the table is current.
            EnsureSchema(connection);

            using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO ProductionLogs (
    SavedAtUtc, ReportPath, LoggedInUser,
    Customer, UnitDate, Model, SerialNo, SalesJobRef, Destination, Application,
    SensorFirmware, SensorPcbSerial, SensorBoardType,
    HmiFirmware, HmiPcbSerial, HmiBoardType, HmiDisplay,
    DetectorManufacturer, DetectorSerialNo,
    FieldbusType, FieldbusIpAddress, FieldbusSubnet, FieldbusDhcp,
    FieldbusModuleSerial, FieldbusFirmware, FieldbusPcbSerial,
    MotorManufacturer, Enclosure, TempProbeFitted,
    Filter1Wavelength, Filter2Wavelength, Filter3Wavelength,
    Filter4Wavelength, Filter5Wavelength, Filter6Wavelength,
    DiagPlus5V, DiagPlus15V, DiagPlus24V,
    DiagMotorSpeed, DiagBulbWatts, DiagBulbPowerMa,
    CalCheckSerialNo, StandardizeSlope, StandardizeOffset,
    MeasurementsJson, Comments
) VALUES (
    $savedAtUtc, $reportPath, $loggedInUser,
    $customer, $unitDate, $model, $serialNo, $salesJobRef, $destination, $application,
    $sensorFirmware, $sensorPcbSerial, $sensorBoardType,
    $hmiFirmware, $hmiPcbSerial, $hmiBoardType, $hmiDisplay,
    $detectorManufacturer, $detectorSerialNo,
    $fieldbusType, $fieldbusIpAddress, $fieldbusSubnet, $fieldbusDhcp,
    $fieldbusModuleSerial, $fieldbusFirmware, $fieldbusPcbSerial,
    $motorManufacturer, $enclosure, $tempProbeFitted,
    $filter1, $filter2, $filter3, $filter4, $filter5, $filter6,
    $diagPlus5V, $diagPlus15V, $diagPlus24V,
    $diagMotorSpeed, $diagBulbWatts, $diagBulbPowerMa,
    $calCheckSerialNo, $standardizeSlope, $standardizeOffset,
    $measurementsJson, $comments
);
""";

            BindWorksheet(command, data, reportPath.Trim());

            command.ExecuteNonQuery();

            // last_insert_rowid is per connection, so it must run on this connection straight
            // after the insert to return the new row's Id.
            using var idCommand = connection.CreateCommand();
            idCommand.CommandText = "SELECT last_insert_rowid();";
            // ExecuteScalar returns a boxed long here; Convert turns it into the Id the caller
            // keeps for later Update or delete calls.
            return Convert.ToInt64(idCommand.ExecuteScalar()!);
        }
    }

    /// <summary>
    /// Overwrites every worksheet column, SavedAtUtc and LoggedInUser. The stored report path
    /// changes only when a non-blank reportPath is passed.
    /// </summary>
    public static void Update(long id, ProductionWorksheetReportData data, string? reportPath = null)
    {
        ArgumentNullException.ThrowIfNull(data);

        lock (SyncRoot)
        {
            using var connection = OpenConnection();
            EnsureSchema(connection);

            using var command = connection.CreateCommand();
            command.CommandText = """
UPDATE ProductionLogs SET
    SavedAtUtc = $savedAtUtc,
    ReportPath = CASE WHEN $replaceReportPath = 1 THEN $reportPath ELSE ReportPath END,
    LoggedInUser = $loggedInUser,
    Customer = $customer,
    UnitDate = $unitDate,
    Model = $model,
    SerialNo = $serialNo,
    SalesJobRef = $salesJobRef,
    Destination = $destination,
    Application = $application,
    SensorFirmware = $sensorFirmware,
    SensorPcbSerial = $sensorPcbSerial,
    SensorBoardType = $sensorBoardType,
    HmiFirmware = $hmiFirmware,
    HmiPcbSerial = $hmiPcbSerial,
    HmiBoardType = $hmiBoardType,
    HmiDisplay = $hmiDisplay,
    DetectorManufacturer = $detectorManufacturer,
    DetectorSerialNo = $detectorSerialNo,
    FieldbusType = $fieldbusType,
    FieldbusIpAddress = $fieldbusIpAddress,
    FieldbusSubnet = $fieldbusSubnet,
    FieldbusDhcp = $fieldbusDhcp,
    FieldbusModuleSerial = $fieldbusModuleSerial,
    FieldbusFirmware = $fieldbusFirmware,
    FieldbusPcbSerial = $fieldbusPcbSerial,
    MotorManufacturer = $motorManufacturer,
    Enclosure = $enclosure,
    TempProbeFitted = $tempProbeFitted,
    Filter1Wavelength = $filter1,
    Filter2Wavelength = $filter2,
    Filter3Wavelength = $filter3,
    Filter4Wavelength = $filter4,
    Filter5Wavelength = $filter5,
    Filter6Wavelength = $filter6,
    DiagPlus5V = $diagPlus5V,
    DiagPlus15V = $diagPlus15V,
    DiagPlus24V = $diagPlus24V,
    DiagMotorSpeed = $diagMotorSpeed,
    DiagBulbWatts = $diagBulbWatts,
    DiagBulbPowerMa = $diagBulbPowerMa,
    CalCheckSerialNo = $calCheckSerialNo,
    StandardizeSlope = $standardizeSlope,
    StandardizeOffset = $standardizeOffset,
    MeasurementsJson = $measurementsJson,
    Comments = $comments
WHERE Id = $id;
""";

            // $reportPath is still bound, as empty, when no path is given, because the SQL always
            // references it; the CASE then keeps the stored ReportPath when the flag is 0.
            var replaceReportPath = !string.IsNullOrWhiteSpace(reportPath);
            BindWorksheet(
                command,
                data,
                replaceReportPath ? reportPath!.Trim() : string.Empty);
            command.Parameters.AddWithValue("$replaceReportPath", replaceReportPath ? 1 : 0);

            command.Parameters.AddWithValue("$id", id);

            // Zero affected rows means no row has this Id. This throws, unlike the Try methods,
            // which report through an error string.
            if (command.ExecuteNonQuery() == 0)
            {
                throw new InvalidOperationException("Log entry not found.");
            }
        }
    }

    /// <summary>
    /// Binds every parameter used by both the INSERT and the UPDATE text, so the parameter names
    /// must match both SQL statements. Update adds $replaceReportPath and $id afterwards.
    /// </summary>
    private static void BindWorksheet(
        SqliteCommand command,
        ProductionWorksheetReportData data,
        string reportPath)
    {
        // The "O" round-trip format writes UTC text ending in Z, which ParseSavedAt reads back
        // with RoundtripKind.
        Add(command, "$savedAtUtc", DateTime.UtcNow.ToString("O"));
        Add(command, "$reportPath", reportPath);
        // The label comes from the current session at save time, so after an Update it names
        // whoever saved last.
        Add(command, "$loggedInUser", AuthSession.Current.AccountLabel);
        Add(command, "$customer", data.Customer);
        Add(command, "$unitDate", data.Date);
        Add(command, "$model", data.Model);
        Add(command, "$serialNo", data.SerialNo);
        Add(command, "$salesJobRef", data.SalesJobRef);
        Add(command, "$destination", data.Destination);
        Add(command, "$application", data.Application);
        Add(command, "$sensorFirmware", data.SensorFirmware);
        Add(command, "$sensorPcbSerial", data.SensorPcbSerial);
        Add(command, "$sensorBoardType", data.SensorBoardType);
        Add(command, "$hmiFirmware", data.HmiFirmware);
        Add(command, "$hmiPcbSerial", data.HmiPcbSerial);
        Add(command, "$hmiBoardType", data.HmiBoardType);
        Add(command, "$hmiDisplay", data.HmiDisplay);
        Add(command, "$detectorManufacturer", data.DetectorManufacturer);
        Add(command, "$detectorSerialNo", data.DetectorSerialNo);
        Add(command, "$fieldbusType", data.FieldbusType);
        Add(command, "$fieldbusIpAddress", data.FieldbusIpAddress);
        Add(command, "$fieldbusSubnet", data.FieldbusSubnet);
        Add(command, "$fieldbusDhcp", data.FieldbusDhcp);
        Add(command, "$fieldbusModuleSerial", data.FieldbusModuleSerial);
        Add(command, "$fieldbusFirmware", data.FieldbusFirmware);
        Add(command, "$fieldbusPcbSerial", data.FieldbusPcbSerial);
        Add(command, "$motorManufacturer", data.MotorManufacturer);
        Add(command, "$enclosure", data.Enclosure);
        Add(command, "$tempProbeFitted", data.TempProbeFitted);
        Add(command, "$filter1", data.Filter1Wavelength);
        Add(command, "$filter2", data.Filter2Wavelength);
        Add(command, "$filter3", data.Filter3Wavelength);
        Add(command, "$filter4", data.Filter4Wavelength);
        Add(command, "$filter5", data.Filter5Wavelength);
        Add(command, "$filter6", data.Filter6Wavelength);
        Add(command, "$diagPlus5V", data.DiagPlus5V);
        Add(command, "$diagPlus15V", data.DiagPlus15V);
        Add(command, "$diagPlus24V", data.DiagPlus24V);
        Add(command, "$diagMotorSpeed", data.DiagMotorSpeed);
        Add(command, "$diagBulbWatts", data.DiagBulbWatts);
        Add(command, "$diagBulbPowerMa", data.DiagBulbPowerMa);
        Add(command, "$calCheckSerialNo", data.CalCheckSerialNo);
        Add(command, "$standardizeSlope", data.StandardizeSlope);
        Add(command, "$standardizeOffset", data.StandardizeOffset);
        // Stored as a JSON array. If Measurements is null, the serializer writes "null", and
        // TryGetLog turns that back into an empty list.
        var measurementsJson = JsonSerializer.Serialize(data.Measurements);
        Add(command, "$measurementsJson", measurementsJson);
        Add(command, "$comments", data.Comments);
    }

    /// <summary>
    /// Returns the newest rows first by autoincrement Id, at most limit rows; SQLite treats a
    /// negative LIMIT as no limit.
    /// </summary>
    public static IReadOnlyList<ProductionLogListItem> GetRecentLogs(int limit = 500)
    {
        lock (SyncRoot)
        {
            var path = GetDatabasePath();
            // This check comes before OpenConnection, which would create the file
            // (ReadWriteCreate) or throw when no folder is set. Listing with no database therefore
            // returns an empty result.
            if (path == null || !File.Exists(path))
            {
                return Array.Empty<ProductionLogListItem>();
            }

            using var connection = OpenConnection();
            EnsureSchema(connection);

            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT Id, SavedAtUtc, Customer, UnitDate, Model, SerialNo,
       SalesJobRef, Destination, Application, ReportPath, LoggedInUser,
       SensorFirmware
FROM ProductionLogs
ORDER BY Id DESC
LIMIT $limit;
""";
            command.Parameters.AddWithValue("$limit", limit);

            var list = new List<ProductionLogListItem>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Ordinals follow the SELECT column order, so adding a column means changing both
                // places. SavedAtUtc skips the null check because the column is NOT NULL.
                list.Add(new ProductionLogListItem
                {
                    Id = reader.GetInt64(0),
                    SavedAt = ParseSavedAt(reader.GetString(1)),
                    Customer = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    Date = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    Model = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    SerialNo = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    SalesJobRef = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                    Destination = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                    Application = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                    ReportPath = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                    LoggedInUser = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                    SensorFirmware = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                });
            }

            return list;
        }
    }

    /// <summary>
    /// Returns false with a message instead of throwing. Any exception, including the one
    /// OpenConnection throws for a missing folder, becomes the error text, and data stays null.
    /// </summary>
    public static bool TryGetLog(
        long id,
        out ProductionWorksheetReportData? data,
        out string? error)
    {
        // data is set before anything can fail so the out parameter has a value on every return
        // path; error is set on each path below.
        data = null;

        lock (SyncRoot)
        {
            try
            {
                var path = GetDatabasePath();
                if (path == null || !File.Exists(path))
                {
                    error = "Database not found.";
                    return false;
                }

                using var connection = OpenConnection();
                EnsureSchema(connection);

                using var command = connection.CreateCommand();
                command.CommandText = """
SELECT Customer, UnitDate, Model, SerialNo, SalesJobRef, Destination, Application,
       SensorFirmware, SensorPcbSerial, SensorBoardType,
       HmiFirmware, HmiPcbSerial, HmiBoardType, HmiDisplay,
       DetectorManufacturer, DetectorSerialNo,
       FieldbusType, FieldbusIpAddress, FieldbusSubnet, FieldbusDhcp,
       FieldbusModuleSerial, FieldbusFirmware, FieldbusPcbSerial,
       MotorManufacturer, Enclosure, TempProbeFitted,
       Filter1Wavelength, Filter2Wavelength, Filter3Wavelength,
       Filter4Wavelength, Filter5Wavelength, Filter6Wavelength,
       DiagPlus5V, DiagPlus15V, DiagPlus24V,
       DiagMotorSpeed, DiagBulbWatts, DiagBulbPowerMa,
       CalCheckSerialNo, StandardizeSlope, StandardizeOffset,
       MeasurementsJson, Comments
FROM ProductionLogs
WHERE Id = $id;
""";
                command.Parameters.AddWithValue("$id", id);

                using var reader = command.ExecuteReader();
                if (!reader.Read())
                {
                    error = "Log entry not found.";
                    return false;
                }

                // Read by name rather than position. A NULL is treated as an empty JSON array.
                var measurementsJsonOrdinal = reader.GetOrdinal("MeasurementsJson");
                var measurementsJson = reader.IsDBNull(measurementsJsonOrdinal)
                    ? "[]"
                    : reader.GetString(measurementsJsonOrdinal);

                List<ProductionWorksheetMeasurementRow> measurements;
                // Malformed JSON gives an empty list, so the rest of the worksheet still loads;
                // the text "null" deserializes to null and also becomes an empty list.
                try
                {
                    measurements = JsonSerializer.Deserialize<List<ProductionWorksheetMeasurementRow>>(
                            measurementsJson) ??
                        new List<ProductionWorksheetMeasurementRow>();
                }
                catch (JsonException)
                {
                    measurements = new List<ProductionWorksheetMeasurementRow>();
                }

                // Ordinals 0 to 40 follow the SELECT list; MeasurementsJson (41) and Comments (42)
                // are read by name.
                data = new ProductionWorksheetReportData
                {
                    Customer = ReadString(reader, 0),
                    Date = ReadString(reader, 1),
                    Model = ReadString(reader, 2),
                    SerialNo = ReadString(reader, 3),
                    SalesJobRef = ReadString(reader, 4),
                    Destination = ReadString(reader, 5),
                    Application = ReadString(reader, 6),
                    SensorFirmware = ReadString(reader, 7),
                    SensorPcbSerial = ReadString(reader, 8),
                    SensorBoardType = ReadString(reader, 9),
                    HmiFirmware = ReadString(reader, 10),
                    HmiPcbSerial = ReadString(reader, 11),
                    HmiBoardType = ReadString(reader, 12),
                    HmiDisplay = ReadString(reader, 13),
                    DetectorManufacturer = ReadString(reader, 14),
                    DetectorSerialNo = ReadString(reader, 15),
                    FieldbusType = ReadString(reader, 16),
                    FieldbusIpAddress = ReadString(reader, 17),
                    FieldbusSubnet = ReadString(reader, 18),
                    FieldbusDhcp = ReadString(reader, 19),
                    FieldbusModuleSerial = ReadString(reader, 20),
                    FieldbusFirmware = ReadString(reader, 21),
                    FieldbusPcbSerial = ReadString(reader, 22),
                    MotorManufacturer = ReadString(reader, 23),
                    Enclosure = ReadString(reader, 24),
                    TempProbeFitted = ReadString(reader, 25),
                    Filter1Wavelength = ReadString(reader, 26),
                    Filter2Wavelength = ReadString(reader, 27),
                    Filter3Wavelength = ReadString(reader, 28),
                    Filter4Wavelength = ReadString(reader, 29),
                    Filter5Wavelength = ReadString(reader, 30),
                    Filter6Wavelength = ReadString(reader, 31),
                    DiagPlus5V = ReadString(reader, 32),
                    DiagPlus15V = ReadString(reader, 33),
                    DiagPlus24V = ReadString(reader, 34),
                    DiagMotorSpeed = ReadString(reader, 35),
                    DiagBulbWatts = ReadString(reader, 36),
                    DiagBulbPowerMa = ReadString(reader, 37),
                    CalCheckSerialNo = ReadString(reader, 38),
                    StandardizeSlope = ReadString(reader, 39),
                    StandardizeOffset = ReadString(reader, 40),
                    Measurements = measurements,
                    Comments = ReadOptionalString(reader, "Comments"),
                };

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Reads the stored report path, deletes the row, and only then removes files. A missing row
    /// therefore leaves the disk untouched, while a file-deletion exception returns false after the
    /// row is already gone.
    /// </summary>
    public static bool TryDeleteLog(long id, out string? error)
    {
        lock (SyncRoot)
        {
            try
            {
                var path = GetDatabasePath();
                if (path == null || !File.Exists(path))
                {
                    error = "Database not found.";
                    return false;
                }

                using var connection = OpenConnection();
                EnsureSchema(connection);

                string? reportPath;
                using (var pathCommand = connection.CreateCommand())
                {
                    pathCommand.CommandText =
                        "SELECT ReportPath FROM ProductionLogs WHERE Id = $id;";
                    pathCommand.Parameters.AddWithValue("$id", id);
                    // ExecuteScalar returns null when no row matches, so reportPath is null and
                    // the DELETE below reports the entry as not found.
                    reportPath = pathCommand.ExecuteScalar() as string;
                }

                using (var delete = connection.CreateCommand())
                {
                    delete.CommandText = "DELETE FROM ProductionLogs WHERE Id = $id;";
                    delete.Parameters.AddWithValue("$id", id);
                    if (delete.ExecuteNonQuery() == 0)
                    {
                        error = "Log entry not found.";
                        return false;
                    }
                }

                if (!string.IsNullOrWhiteSpace(reportPath))
                {
                    DeleteReportFiles(reportPath);
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Removes the DOCX and the PDF whose path the converter derives from it. Each file is deleted
    /// only if present, so missing files are not errors.
    /// </summary>
    private static void DeleteReportFiles(string reportPath)
    {
        if (File.Exists(reportPath))
        {
            File.Delete(reportPath);
        }

        var pdfPath = ProductionWorksheetPdfConverter.GetPdfPathForDocx(reportPath);
        if (File.Exists(pdfPath))
        {
            File.Delete(pdfPath);
        }
    }

    /// <summary>
    /// Throws when no test-data folder is set, and otherwise creates the folder and, through
    /// ReadWriteCreate, the database file. The caller owns and disposes the opened connection.
    /// </summary>
    private static SqliteConnection OpenConnection()
    {
        var folder = ProductionDataStore.GetExplorerDirectoryPath()
            ?? throw new InvalidOperationException("Set the test data folder in Production → Settings first.");

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, DatabaseFileName);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Creates the full table when absent. It then adds three columns to a table that exists
    /// without them, and existing rows take each column's default.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        using var create = connection.CreateCommand();
        create.CommandText = """
CREATE TABLE IF NOT EXISTS ProductionLogs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SavedAtUtc TEXT NOT NULL,
    ReportPath TEXT NOT NULL,
    LoggedInUser TEXT NOT NULL DEFAULT '',
    Customer TEXT NOT NULL DEFAULT '',
    UnitDate TEXT NOT NULL DEFAULT '',
    Model TEXT NOT NULL DEFAULT '',
    SerialNo TEXT NOT NULL DEFAULT '',
    SalesJobRef TEXT NOT NULL DEFAULT '',
    Destination TEXT NOT NULL DEFAULT '',
    Application TEXT NOT NULL DEFAULT '',
    SensorFirmware TEXT NOT NULL DEFAULT '',
    SensorPcbSerial TEXT NOT NULL DEFAULT '',
    SensorBoardType TEXT NOT NULL DEFAULT '',
    HmiFirmware TEXT NOT NULL DEFAULT '',
    HmiPcbSerial TEXT NOT NULL DEFAULT '',
    HmiBoardType TEXT NOT NULL DEFAULT '',
    HmiDisplay TEXT NOT NULL DEFAULT '',
    DetectorManufacturer TEXT NOT NULL DEFAULT '',
    DetectorSerialNo TEXT NOT NULL DEFAULT '',
    FieldbusType TEXT NOT NULL DEFAULT '',
    FieldbusIpAddress TEXT NOT NULL DEFAULT '',
    FieldbusSubnet TEXT NOT NULL DEFAULT '',
    FieldbusDhcp TEXT NOT NULL DEFAULT '',
    FieldbusModuleSerial TEXT NOT NULL DEFAULT '',
    FieldbusFirmware TEXT NOT NULL DEFAULT '',
    FieldbusPcbSerial TEXT NOT NULL DEFAULT '',
    MotorManufacturer TEXT NOT NULL DEFAULT '',
    Enclosure TEXT NOT NULL DEFAULT '',
    TempProbeFitted TEXT NOT NULL DEFAULT '',
    Filter1Wavelength TEXT NOT NULL DEFAULT '',
    Filter2Wavelength TEXT NOT NULL DEFAULT '',
    Filter3Wavelength TEXT NOT NULL DEFAULT '',
    Filter4Wavelength TEXT NOT NULL DEFAULT '',
    Filter5Wavelength TEXT NOT NULL DEFAULT '',
    Filter6Wavelength TEXT NOT NULL DEFAULT '',
    DiagPlus5V TEXT NOT NULL DEFAULT '',
    DiagPlus15V TEXT NOT NULL DEFAULT '',
    DiagPlus24V TEXT NOT NULL DEFAULT '',
    DiagMotorSpeed TEXT NOT NULL DEFAULT '',
    DiagBulbWatts TEXT NOT NULL DEFAULT '',
    DiagBulbPowerMa TEXT NOT NULL DEFAULT '',
    CalCheckSerialNo TEXT NOT NULL DEFAULT '',
    StandardizeSlope TEXT NOT NULL DEFAULT '',
    StandardizeOffset TEXT NOT NULL DEFAULT '',
    MeasurementsJson TEXT NOT NULL DEFAULT '[]',
    Comments TEXT NOT NULL DEFAULT ''
);
""";
        create.ExecuteNonQuery();
        // SQLite allows ADD COLUMN with NOT NULL only when a non-null default is given; existing
        // rows get '[]' here and '' for the next two.
        EnsureColumn(connection, "MeasurementsJson", "TEXT NOT NULL DEFAULT '[]'");
        EnsureColumn(connection, "LoggedInUser", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "Comments", "TEXT NOT NULL DEFAULT ''");
    }

    private static void EnsureColumn(
        SqliteConnection connection,
        string columnName,
        string definition)
    {
        using (var probe = connection.CreateCommand())
        {
            probe.CommandText = "PRAGMA table_info(ProductionLogs);";
            using var reader = probe.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        using var alter = connection.CreateCommand();
        // DDL cannot take parameters, so the name and definition are spliced into the SQL text;
        // callers pass only constants.
        alter.CommandText = $"ALTER TABLE ProductionLogs ADD COLUMN {columnName} {definition};";
        alter.ExecuteNonQuery();
    }

    private static void Add(SqliteCommand command, string name, string value)
    {
        // Null becomes an empty string, so NOT NULL columns never receive a null parameter.
        command.Parameters.AddWithValue(name, value ?? string.Empty);
    }

    /// <summary>
    /// A NULL value reads as an empty string.
    /// </summary>
    private static string ReadString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);

    private static string ReadOptionalString(SqliteDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    /// <summary>
    /// RoundtripKind keeps the trailing Z as UTC so ToLocalTime shifts it. Text that does not parse
    /// falls back to the current local time, so that row shows as saved now.
    /// </summary>
    private static DateTime ParseSavedAt(string value) =>
        DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToLocalTime()
            : DateTime.Now;
}
