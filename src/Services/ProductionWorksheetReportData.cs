/*
 * Holds one production worksheet as the log store saves and loads it: its text fields, its
 * measurement rows (stored as a JSON list) and its comments.
 */
using System.Collections.Generic;

namespace BriveRen.Services;

public sealed class ProductionWorksheetReportData
{
    public string Customer { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string SerialNo { get; set; } = string.Empty;
    public string SalesJobRef { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
    public string Application { get; set; } = string.Empty;
    public string SensorFirmware { get; set; } = string.Empty;
    public string SensorPcbSerial { get; set; } = string.Empty;
    public string SensorBoardType { get; set; } = string.Empty;
    public string HmiFirmware { get; set; } = string.Empty;
    public string HmiPcbSerial { get; set; } = string.Empty;
    public string HmiBoardType { get; set; } = string.Empty;
    public string HmiDisplay { get; set; } = string.Empty;
    public string DetectorManufacturer { get; set; } = string.Empty;
    public string DetectorSerialNo { get; set; } = string.Empty;
    public string FieldbusType { get; set; } = string.Empty;
    public string FieldbusIpAddress { get; set; } = string.Empty;
    public string FieldbusSubnet { get; set; } = string.Empty;
    public string FieldbusDhcp { get; set; } = string.Empty;
    public string FieldbusModuleSerial { get; set; } = string.Empty;
    public string FieldbusFirmware { get; set; } = string.Empty;
    public string FieldbusPcbSerial { get; set; } = string.Empty;
    public string MotorManufacturer { get; set; } = string.Empty;
    public string Enclosure { get; set; } = string.Empty;
    public string TempProbeFitted { get; set; } = string.Empty;
    public string Filter1Wavelength { get; set; } = string.Empty;
    public string Filter2Wavelength { get; set; } = string.Empty;
    public string Filter3Wavelength { get; set; } = string.Empty;
    public string Filter4Wavelength { get; set; } = string.Empty;
    public string Filter5Wavelength { get; set; } = string.Empty;
    public string Filter6Wavelength { get; set; } = string.Empty;
    public string DiagPlus5V { get; set; } = string.Empty;
    public string DiagPlus15V { get; set; } = string.Empty;
    public string DiagPlus24V { get; set; } = string.Empty;
    public string DiagMotorSpeed { get; set; } = string.Empty;
    public string DiagBulbWatts { get; set; } = string.Empty;
    public string DiagBulbPowerMa { get; set; } = string.Empty;
    public string CalCheckSerialNo { get; set; } = string.Empty;
    public string StandardizeSlope { get; set; } = string.Empty;
    public string StandardizeOffset { get; set; } = string.Empty;
    public List<ProductionWorksheetMeasurementRow> Measurements { get; set; } = new();
    public string Comments { get; set; } = string.Empty;
}

/// <summary>
/// One measurement line of the worksheet.
/// </summary>
public sealed class ProductionWorksheetMeasurementRow
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
}
