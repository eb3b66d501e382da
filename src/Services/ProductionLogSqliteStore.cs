using System.IO;
using Microsoft.Data.Sqlite;

namespace BriveRen.Services;

/// <summary>
/// Stores saved production worksheet entries in the current test data folder SQLite database.
/// </summary>
public static class ProductionLogSqliteStore
{
    public const string DatabaseFileName = "production-logs.db";
    private static readonly object SyncRoot = new();

    /// <summary>
    /// Returns null when no test data folder is configured, so callers can treat "no database"
    /// without opening or creating anything.
    /// </summary>
    public static string? GetDatabasePath()
    {
        var dataDir = ProductionDataStore.GetExplorerDirectoryPath();
        return dataDir is null ? null : Path.Combine(dataDir, DatabaseFileName);
    }

    public static void Insert(ProductionWorksheetReportData data, string reportPath)
    {
        ArgumentNullException.ThrowIfNull(data);

        if (string.IsNullOrWhiteSpace(reportPath))
            throw new ArgumentException("Report path is required.", nameof(reportPath));

        // One lock serializes every read, write and schema check in this process; SQLite file
        // locking still applies across processes.
        lock (SyncRoot)
        {
            // Opening creates the folder and database file if they are missing, so the first
            // insert is what brings the database into existence.
            using var connection = OpenConnection();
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
    MeasurementsJson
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
    $measurementsJson
);
""";

            // Round-trip "O" format keeps the UTC marker, which ParseSavedAt relies on to convert
            // back to local time.
            Add(command, "$savedAtUtc", DateTime.UtcNow.ToString("O"));
            Add(command, "$reportPath", reportPath.Trim());
            // Records the account active at save time; later sign-ins do not change it.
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
            // Measurements are stored as one JSON array; a null list serializes to "null", which
            // reads back as an empty list.
            Add(command, "$measurementsJson",
                System.Text.Json.JsonSerializer.Serialize(data.Measurements));

            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Newest first by Id, not by SavedAtUtc, so order follows insertion even if clocks were
    /// changed.
    /// </summary>
    public static IReadOnlyList<ProductionLogListItem> GetRecentLogs(int limit = 500)
    {
        lock (SyncRoot)
        {
            // Reading never creates a database: with no folder configured or no file yet, the list
            // is simply empty.
            if (GetDatabasePath() is not { } dbPath || !File.Exists(dbPath))
                return Array.Empty<ProductionLogListItem>();

            using var connection = OpenConnection();
            EnsureSchema(connection);

            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT Id, SavedAtUtc, Customer, UnitDate, Model, SerialNo,
       SalesJobRef, Destination, Application, ReportPath, LoggedInUser
FROM ProductionLogs
ORDER BY Id DESC
LIMIT $limit;
""";
            // A zero limit returns nothing; a negative limit means no limit in SQLite.
            command.Parameters.AddWithValue("$limit", limit);

            var list = new List<ProductionLogListItem>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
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
                });
            }

            return list;
        }
    }

    /// <summary>
    /// Never throws: every failure, including a missing folder, becomes false with a message in
    /// error and data left null.
    /// </summary>
    public static bool TryGetLog(long id, out ProductionWorksheetReportData? data, out string? error)
    {
        data = null;

        lock (SyncRoot)
        {
            try
            {
                if (GetDatabasePath() is not { } dbPath || !File.Exists(dbPath))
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
       MeasurementsJson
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

                // Ordinal 42 must stay in step with MeasurementsJson being last in the SELECT;
                // adding a column before it shifts every index below.
                var measurementsJson = reader.IsDBNull(42) ? "[]" : reader.GetString(42);
                List<ProductionWorksheetMeasurementRow> measurements;
                // A malformed JSON value yields no measurements instead of failing the whole
                // reopen.
                try
                {
                    measurements = System.Text.Json.JsonSerializer.Deserialize<List<ProductionWorksheetMeasurementRow>>(measurementsJson)
                                    ?? new List<ProductionWorksheetMeasurementRow>();
                }
                catch (System.Text.Json.JsonException)
                {
                    measurements = new List<ProductionWorksheetMeasurementRow>();
                }

                // Ordinals 0 to 41 follow the SELECT column order exactly; reorder both together.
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
                    Measurements = measurements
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
    /// Deleting removes the row first and the report files only after the row is confirmed gone, so
    /// a missing entry never touches files.
    /// </summary>
    public static bool TryDeleteLog(long id, out string? error)
    {
        lock (SyncRoot)
        {
            try
            {
                if (GetDatabasePath() is not { } dbPath || !File.Exists(dbPath))
                {
                    error = "Database not found.";
                    return false;
                }

                using var connection = OpenConnection();
                EnsureSchema(connection);

                string? reportPath;
                using (var pathCommand = connection.CreateCommand())
                {
                    pathCommand.CommandText = "SELECT ReportPath FROM ProductionLogs WHERE Id = $id;";
                    pathCommand.Parameters.AddWithValue("$id", id);
                    // A missing row gives null here; the delete below then reports "Log entry not
                    // found."
                    reportPath = pathCommand.ExecuteScalar() as string;
                }

                using (var deleteCommand = connection.CreateCommand())
                {
                    deleteCommand.CommandText = "DELETE FROM ProductionLogs WHERE Id = $id;";
                    deleteCommand.Parameters.AddWithValue("$id", id);
                    if (deleteCommand.ExecuteNonQuery() == 0)
                    {
                        error = "Log entry not found.";
                        return false;
                    }
                }

                // If file deletion throws, the row is already gone and the error is still returned
                // as a failure.
                if (!string.IsNullOrWhiteSpace(reportPath))
                    DeleteReportFiles(reportPath);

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
    /// Removes the stored report and its PDF counterpart; files already absent are skipped
    /// silently.
    /// </summary>
    private static void DeleteReportFiles(string reportPath)
    {
        if (File.Exists(reportPath))
            File.Delete(reportPath);

        var pdfPath = ProductionWorksheetPdfConverter.GetPdfPathForDocx(reportPath);
        if (File.Exists(pdfPath))
            File.Delete(pdfPath);
    }

    private static SqliteConnection OpenConnection()
    {
        // Every store operation that reaches here needs a configured folder; the message tells the
        // user where to set it.
        var dataDir = ProductionDataStore.GetExplorerDirectoryPath()
                      ?? throw new InvalidOperationException("Set the test data folder in Production → Settings first.");

        // Created on demand so a freshly chosen folder that does not exist yet still works.
        Directory.CreateDirectory(dataDir);
        var dbPath = Path.Combine(dataDir, DatabaseFileName);
        var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
            }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs on every open so older databases gain columns added later; CREATE leaves an existing
    /// table untouched.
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
    MeasurementsJson TEXT NOT NULL DEFAULT '[]'
);
""";
        create.ExecuteNonQuery();
        // These two columns were not in every table layout, so they are added if absent; NOT NULL
        // needs the default for existing rows.
        EnsureColumn(connection, "MeasurementsJson", "TEXT NOT NULL DEFAULT '[]'");
        EnsureColumn(connection, "LoggedInUser", "TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>
    /// Column names are spliced into SQL text, so only fixed names from this class may be passed.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, string columnName, string definition)
    {
        using var check = connection.CreateCommand();
        check.CommandText = "PRAGMA table_info(ProductionLogs);";
        using var reader = check.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                return;
        }

        using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE ProductionLogs ADD COLUMN {columnName} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Null values are stored as empty strings to satisfy the NOT NULL columns.
    /// </summary>
    private static void Add(SqliteCommand command, string name, string value) =>
        command.Parameters.AddWithValue(name, value ?? string.Empty);

    private static string ReadString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);

    /// <summary>
    /// An unparseable timestamp falls back to the current local time rather than failing the
    /// listing.
    /// </summary>
    private static DateTime ParseSavedAt(string value) =>
        DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToLocalTime()
            : DateTime.Now;
}
