/*
 * Writes delimited text lines, usually a header then rows, to a caller-owned stream, quoting
 * fields where needed; DisposeAsync must run so buffered lines are flushed.
 */
using System.Text;

namespace Galsanex.Data.Export.Csv;

public class CsvBuilder : IAsyncDisposable
{
	private readonly StreamWriter _writer;
	private readonly char _delimiter;

	public CsvBuilder(Stream outputStream, char delimiter, bool useUtf8WithBomEncoding)
	{
		_delimiter = delimiter;
		// The final true leaves outputStream open after the writer is disposed; -1 selects the
		// default buffer size.
		_writer = new StreamWriter(outputStream, useUtf8WithBomEncoding ? new UTF8Encoding(true) : null, -1, true);
	}

	public async Task WriteHeaderAsync(IEnumerable<string> headers)
	{
		var line = string.Join(_delimiter, headers.Select(EscapeField));
		await _writer.WriteLineAsync(line).ConfigureAwait(false);
	}

	public async Task WriteRowAsync(IEnumerable<string> values)
	{
		var line = string.Join(_delimiter, values.Select(v => EscapeField(v)));
		await _writer.WriteLineAsync(line).ConfigureAwait(false);
	}

	public async ValueTask DisposeAsync()
	{
		await _writer.FlushAsync().ConfigureAwait(false);
		_writer.Dispose();
	}

	private string EscapeField(string field)
	{
		// Null and empty both become an empty field, so they look the same in the output.
		if (string.IsNullOrEmpty(field)) return string.Empty;
		var needsQuoting = field.Contains(_delimiter) || field.Contains('"') || field.Contains('\n') || field.Contains('\r');
		// escape internal quotes
		var escaped = field.Replace("\"", "\"\"");
		// Example: a"b contains a quote, so it becomes "a""b" with the inner quote doubled and the
		// field wrapped in quotes.
		return needsQuoting ? $"\"{escaped}\"" : escaped;
	}
}
