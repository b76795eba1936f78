namespace Oblatix.ManicTime.Shared.DataExport.File;

/// <summary>Writes a table to a file (stream); disposing it finishes the file and leaves the stream open.</summary>
public interface IFileDataExporter : IDisposable
{
	/// <summary>Writes the rows of the table; with <paramref name="firstRowIsHeader"/> the first row is its header.</summary>
	Task WriteAllLinesAsync(object?[,] table, bool firstRowIsHeader, CancellationToken cancellationToken);
}
