/*
 * Locates the PDF of a saved worksheet report: it sits beside the report, with the same name and a
 * .pdf extension.
 */
using System.IO;

namespace BriveRen.Services;

public static class ProductionWorksheetPdfConverter
{
    public static string GetPdfPathForDocx(string docxPath) => Path.ChangeExtension(docxPath, ".pdf");
}
