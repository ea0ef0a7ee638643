using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model.MetaData;
using Xunit;

namespace Galsanex.Tests.Data;

public class CsvReadingTests
{
    [Fact]
    public async Task Quoted_values_keep_commas_quotes_and_line_breaks_and_the_header_is_not_a_record()
    {
        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(path, "Name,Note,Count\r\n\"Oak, old\",\"said \"\"hi\"\"\",3\r\nElm,\"two\nlines\",\r\n");

            var header = await AsyncCsvImporter.ReadHeaderAsync(path).ToListAsync();
            var records = new List<List<string>>();
            await foreach (var record in AsyncCsvImporter.ReadRecordsAsync(path)) records.Add(await record.ToListAsync());

            Assert.Equal(new[] { "Name", "Note", "Count" }, header);
            Assert.Equal(2, records.Count);
            Assert.Equal(new[] { "Oak, old", "said \"hi\"", "3" }, records[0]);
            Assert.Equal(new[] { "Elm", "two\nlines", "" }, records[1]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
