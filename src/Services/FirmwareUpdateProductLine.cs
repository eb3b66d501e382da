/*
 * The product line a firmware update targets; an image must be of the same line.
 */
namespace BriveRen.Services;

public enum FirmwareUpdateProductLine
{
    QiHmi,
    QnSensor
}
