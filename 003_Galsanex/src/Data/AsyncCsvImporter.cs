/*
 * Reads a CSV file as a sequence of records, where each record is a list of field strings.
 * ReadHeaderAsync and ReadRecordsAsync each open their own reader, so a caller makes two
 * independent passes over the file and can stream the data rows without holding the header. Both
 * methods rely on ReadRecordAsync. It consumes one physical line, and keeps consuming lines while
 * a quoted value is still open, so the reader ends up positioned at the start of the next record.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Galsanex.Storage.Model.MetaData
{
    /// <summary>
    /// Reads comma separated files record by record. A quoted value may hold commas, doubled
    /// quotes and line breaks; values are returned without their quotes and untrimmed.
    /// </summary>
    public static class AsyncCsvImporter
    {
        /// <summary>The fields of the first record; nothing for an empty file.</summary>
        public static async IAsyncEnumerable<string> ReadHeaderAsync(string filePath, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Passing true makes a byte order mark choose the encoding; a file without one is read
            // as UTF-8.
            using var reader = new StreamReader(filePath, Encoding.UTF8, true);
            var header = await ReadRecordAsync(reader, cancellationToken).ConfigureAwait(false);
            if (header is null)
            {
                yield break;
            }
            foreach (var field in header)
            {
                yield return field;
            }
        }

        /// <summary>The records after the header, each as its fields.</summary>
        public static async IAsyncEnumerable<IAsyncEnumerable<string>> ReadRecordsAsync(string filePath, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using var reader = new StreamReader(filePath, Encoding.UTF8, true);
            // The first record is the header and is thrown away here, so data rows start where
            // ReadHeaderAsync stops. An empty file yields no records.
            if (await ReadRecordAsync(reader, cancellationToken).ConfigureAwait(false) is null)
            {
                yield break;
            }
            while (await ReadRecordAsync(reader, cancellationToken).ConfigureAwait(false) is { } record)
            {
                yield return record.ToAsyncEnumerable();
            }
        }

        /// <summary>
        /// Returns null only when no line is left at the start of a record. A blank line gives a
        /// record with one empty field.
        /// </summary>
        private static async Task<List<string>?> ReadRecordAsync(TextReader reader, CancellationToken cancellationToken)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
            {
                return null;
            }

            var fields = new List<string>();
            var value = new StringBuilder();
            // This flag survives the end of a line; that is how a quoted value spans several
            // lines.
            bool quoted = false;
            while (true)
            {
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (quoted)
                    {
                        // Inside quotes, a doubled quote stands for one literal quote, and i++
                        // skips the second quote of the pair.
                        if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                        {
                            value.Append('"');
                            i++;
                        }
                        else if (c == '"')
                        {
                            quoted = false;
                        }
                        else
                        {
                            value.Append(c);
                        }
                    }
                    else if (c == '"')
                    {
                        // A quote opens quoting anywhere in a value, not only at its start. For
                        // example, ab"c,d" gives the single field abc,d.
                        quoted = true;
                    }
                    else if (c == ',')
                    {
                        // A comma outside quotes ends the field. "a," therefore gives "a" and "",
                        // because the last field is always added after the loop.
                        fields.Add(value.ToString());
                        value.Clear();
                    }
                    else
                    {
                        value.Append(c);
                    }
                }

                // A quoted value continues on the next line.
                if (!quoted || (line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) is null)
                {
                    break;
                }
                // ReadLineAsync strips the line terminator, so every line break inside a value is
                // restored as '\n', whether the file used CRLF or LF.
                value.Append('\n');
            }

            // The field still in progress is always added. That gives n + 1 fields for n unquoted
            // commas.
            fields.Add(value.ToString());
            return fields;
        }
    }
}
