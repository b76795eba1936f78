/*
 * Builds a minimal single-sheet .xlsx package and writes it as a zip to the caller's stream.
 * WriteAllLinesAsync first adds the fixed package parts (content types, relationships, workbook,
 * styles). It then builds the sheet XML row by row in memory and adds it last. ColumnName gives
 * each cell its letter reference, and AddAsync writes each part as a UTF-8 zip entry. The archive
 * is opened and completed within one call.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Oblatix.ManicTime.Shared.DataExport.File;

/// <summary>Writes a table as an Excel workbook (.xlsx) of one sheet: numbers as numbers, other values as text, a header row in bold.</summary>
public class ExcelFileDataExporter : IFileDataExporter
{
	private readonly Stream _stream;
	private readonly ExportDataSettings _settings;

	public ExcelFileDataExporter(Stream stream, ExportDataSettings settings)
	{
		_stream = stream;
		_settings = settings;
	}

	public async Task WriteAllLinesAsync(object?[,] table, bool firstRowIsHeader, CancellationToken cancellationToken)
	{
		// leaveOpen is true, so disposing the archive at the end of the method completes the zip
		// but keeps the caller's stream open.
		using var archive = new ZipArchive(_stream, ZipArchiveMode.Create, true);
		await AddAsync(archive, "[Content_Types].xml",
			"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/><Override PartName="/xl/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"/></Types>""",
			cancellationToken).ConfigureAwait(false);
		await AddAsync(archive, "_rels/.rels",
			"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="xl/workbook.xml"/></Relationships>""",
			cancellationToken).ConfigureAwait(false);
		await AddAsync(archive, "xl/workbook.xml",
			"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="Sheet1" sheetId="1" r:id="rId1"/></sheets></workbook>""",
			cancellationToken).ConfigureAwait(false);
		await AddAsync(archive, "xl/_rels/workbook.xml.rels",
			"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/><Relationship Id="rId2" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles" Target="styles.xml"/></Relationships>""",
			cancellationToken).ConfigureAwait(false);
		// Cell format 0 uses the plain font and format 1 the bold one; header cells select format
		// 1 through s="1".
		await AddAsync(archive, "xl/styles.xml",
			"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><styleSheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><fonts count="2"><font/><font><b/></font></fonts><fills count="1"><fill/></fills><borders count="1"><border/></borders><cellXfs count="2"><xf fontId="0"/><xf fontId="1" applyFont="1"/></cellXfs></styleSheet>""",
			cancellationToken).ConfigureAwait(false);

		var sheet = new StringBuilder("""<?xml version="1.0" encoding="UTF-8" standalone="yes"?><worksheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><sheetData>""");
		for (var row = 0; row < table.GetLength(0); row++)
		{
			var style = firstRowIsHeader && row == 0 ? " s=\"1\"" : "";
			sheet.Append(CultureInfo.InvariantCulture, $"<row r=\"{row + 1}\">");
			for (var column = 0; column < table.GetLength(1); column++)
			{
				var reference = ColumnName(column) + (row + 1).ToString(CultureInfo.InvariantCulture);
				var value = table[row, column];
				// Numeric CLR types become number cells written with invariant culture, so 1.5 is
				// stored as 1.5 even under a culture that uses a decimal comma.
				if (value is double or float or decimal or int or long or short or byte)
				{
					sheet.Append(CultureInfo.InvariantCulture, $"<c r=\"{reference}\"{style}><v>{Convert.ToString(value, CultureInfo.InvariantCulture)}</v></c>");
				}
				else if (value != null)
				{
					// Null values get no cell at all, leaving a gap in the row.
					// SecurityElement.Escape turns <, >, &, quotes and apostrophes into XML
					// entities, and xml:space="preserve" keeps leading and trailing spaces.
					sheet.Append(CultureInfo.InvariantCulture,
						$"<c r=\"{reference}\"{style} t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(ExportValueFormatter.Format(value, _settings))}</t></is></c>");
				}
			}

			sheet.Append("</row>");
		}

		sheet.Append("</sheetData></worksheet>");
		await AddAsync(archive, "xl/worksheets/sheet1.xml", sheet.ToString(), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Converts a 0-based column index to letters. Index 0 gives A and 25 gives Z. For 26, the
	/// increment makes 27: (27 - 1) % 26 = 0 gives A, and (27 - 1) / 26 = 1 adds another A in
	/// front, so AA.
	/// </summary>
	private static string ColumnName(int index)
	{
		var name = "";
		for (index++; index > 0; index = (index - 1) / 26)
		{
			name = (char)('A' + (index - 1) % 26) + name;
		}

		return name;
	}

	/// <summary>
	/// Each call creates a new entry and disposes its stream before returning, since a ZipArchive
	/// in Create mode allows only one open entry at a time.
	/// </summary>
	private static async Task AddAsync(ZipArchive archive, string name, string content, CancellationToken cancellationToken)
	{
		await using var entry = archive.CreateEntry(name).Open();
		await entry.WriteAsync(Encoding.UTF8.GetBytes(content), cancellationToken).ConfigureAwait(false);
	}

	public void Dispose()
	{
	}
}
