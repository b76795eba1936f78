/*
 * Turns a table posted by the web UI into an Excel file, a CSV file or tab-separated text, using
 * the export settings from the current global app settings snapshot. The file endpoints write
 * through FileDataExportService into an in-memory stream and return it as a binary download. The
 * clipboard endpoint returns the formatted text directly. ExportData is the request body carrying
 * the two-dimensional table of cell values.
 */
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.File;
using Oblatix.ManicTime.Shared.DataExport.PlainText;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Export;

public class ExportData
{
    public object[,] Table;
}

[Route("ui-api/export")]
public class ExportController : Controller
{
    private readonly GlobalAppSettings _appSettings;
    private readonly FileDataExportService _fileDataExportService;

    public ExportController(GlobalAppSettings appSettings, FileDataExportService fileDataExportService)
    {
        _appSettings = appSettings;
        _fileDataExportService = fileDataExportService;
    }

    [Authorize]
    [HttpPost]
    [Route("toExcel")]
    public async Task<object> ToExcel([FromBody] ExportData exportData, CancellationToken cancellationToken)
    {
        var stream = new MemoryStream();
        var settings = _appSettings.GetSnapshot().GetExportSettings();
        // The exporter is disposed at the end of this block, before the stream is rewound and
        // returned.
        using (var exporter = await _fileDataExportService
                         .OpenAsync(stream, ExportType.Excel, settings, false, cancellationToken)
                         .ConfigureAwait(false))
        {
            await exporter.WriteAllLinesAsync(exportData.Table, true, cancellationToken);
        }

        // Rewinds the stream after writing so the response is read from the first byte; left at
        // the end, the download would contain nothing.
        stream.Position = 0;
        return File(stream, "application/octet-stream");
    }

    [Authorize]
    [HttpPost]
    [Route("toCsv")]
    public async Task<object> ToCsv([FromBody] ExportData exportData, CancellationToken cancellationToken)
    {
        var stream = new MemoryStream();
        // Unlike ToExcel, the exporter is declared with `using var`, so it stays undisposed until
        // the method returns.
        using var exporter = await _fileDataExportService
            .OpenAsync(stream, ExportType.Csv, _appSettings.GetSnapshot().GetExportSettings(), true, cancellationToken)
            .ConfigureAwait(false);

        await exporter.WriteAllLinesAsync(exportData.Table, true, cancellationToken);
        stream.Position = 0;
        return File(stream, "application/octet-stream");
    }

    [Authorize]
    [HttpPost]
    [Route("toClipboard")]
    public string ToClipboard([FromBody] ExportData exportData)
    {
        // Formats the table straight to tab-separated text with the current export settings; no
        // stream or exporter is opened.
        return TsvPlainTextDataExporter.Format(exportData.Table, _appSettings.GetSnapshot().GetExportSettings());
    }
}
