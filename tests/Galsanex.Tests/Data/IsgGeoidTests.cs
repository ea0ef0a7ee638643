/*
 * Tests the ISG geoid grid reader against small grid files written to the temp folder. Each test
 * builds a grid with WriteGrid, parses it with IsgGeoid.ParseAsync and checks header values,
 * interpolated heights, tiles or an error, then deletes its files in a finally block. Before
 * parsing, each test installs TestApplication as the current application; its service container
 * hands out a NullLoggerFactory for ILoggerFactory and null for anything else. The tests cover
 * version 1 and version 2 headers, a comma-decimal culture, splitting into tiles, copying a grid
 * already within the size limit, and refusing an unknown format version.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Galsanex.Data.Geoids.ISG;
using GARRINIX.CoordinateSystems;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Mvvm.Core;
using Xunit;

namespace Galsanex.Tests.Data;

public class IsgGeoidTests
{
    /// <summary>A 4 x 4 grid over 40..44 N, 10..14 E whose heights rise by 10 per row southwards and 1 per column eastwards.</summary>
    private static string WriteGrid(string format, string extraHeader = "")
    {
        // The bounds 40..44 and 10..14 with a spacing of 1 put the four rows and columns on cell
        // centres: latitudes 43.5 down to 40.5 and longitudes 10.5 up to 13.5.
        var text = new StringBuilder();
        text.AppendLine("comment line");
        text.AppendLine("begin_of_head ================================================");
        text.AppendLine("model name : TESTGEOID");
        text.AppendLine("units      : meters");
        text.AppendLine("lat min    =    40.0000");
        text.AppendLine("lat max    =    44.0000");
        text.AppendLine("lon min    =    10.0000");
        text.AppendLine("lon max    =    14.0000");
        text.AppendLine("delta lat  =     1.0000");
        text.AppendLine("delta lon  =     1.0000");
        text.AppendLine("nrows      =          4");
        text.AppendLine("ncols      =          4");
        text.AppendLine("nodata     =  -9999.0000");
        // The extra header text goes in as given, with no line break added, so each of its lines
        // must end in its own newline.
        text.Append(extraHeader);
        // The format line comes last in the header; "1.0" and "2.0" parse, and "3.0" is refused in
        // the last test.
        text.AppendLine($"ISG format = {format}");
        text.AppendLine("end_of_head ==================================================");
        // Row 0 is written first and holds each value as row * 10 + col, in invariant culture with
        // four decimals, padded to 10 characters; row 2, column 3 gives "   23.0000".
        for (int row = 0; row < 4; row++)
        {
            // ISG data lines are fixed width: the reader seeks by line length.
            text.AppendLine(string.Join(" ", new[] { 0, 1, 2, 3 }.Select(col => (row * 10 + col).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture).PadLeft(10))));
        }
        // A random file name keeps tests from sharing a file; the caller deletes it.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".isg");
        File.WriteAllText(path, text.ToString());
        return path;
    }

    [Fact]
    public async Task A_version_1_grid_interpolates_between_cell_centres_and_is_empty_outside()
    {
        global::System.Mvvm.ForceApplicationUpdate(new TestApplication());
        var path = WriteGrid("1.0");
        try
        {
            // Only the path is given; the other two arguments are null.
            var geoid = await IsgGeoid.ParseAsync(path, null!, null!);

            Assert.Equal("TESTGEOID", geoid.ModelName);
            Assert.Equal(40, geoid.LatitudeMin);
            // The height checked next traces as follows. Row 0 sits at 43.5, so 42.25 is row 1.25,
            // and column 0 sits at 10.5, so 11.75 is column 1.25. The values grow linearly, so the
            // height is 12.5 + 1.25 = 13.75.
            Assert.Equal(14, geoid.LongitudeMax);
            // Row 1.25 below the northern centre row, column 1.25 east of the western one.
            Assert.Equal(13.75, await geoid.EvaluateHeightAsync(42.25, 11.75), 6);
            // A latitude of 30 lies south of the 40..44 range, so the height is NaN instead of an
            // extrapolated value.
            Assert.True(double.IsNaN(await geoid.EvaluateHeightAsync(30, 11.75)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task A_version_2_grid_with_bounds_in_degrees_and_minutes_reads_them_as_such()
    {
        global::System.Mvvm.ForceApplicationUpdate(new TestApplication());
        // The extra lines end in "\n" as WriteGrid needs. The rewrite below matches lines by the
        // trimmed text before '=', so data lines, which hold no '=', and all other header lines
        // are kept as written.
        var path = WriteGrid("2.0", "coord type : geodetic\ncoord units : dms\n");
        // Version 2 bounds are node positions: 40°30' .. 43°30' N and 10°30' .. 13°30' E, 1° apart.
        File.WriteAllLines(path, File.ReadAllLines(path).Select(line => line.Split('=')[0].Trim() switch
        {
            "lat min" => "lat min    =  40°30'",
            "lat max" => "lat max    =  43°30'",
            "lon min" => "lon min    =  10°30'",
            "lon max" => "lon max    =  13°30'",
            "delta lat" => "delta lat  =  1°",
            "delta lon" => "delta lon  =  1°",
            _ => line,
        }));
        try
        {
            var geoid = await IsgGeoid.ParseAsync(path, null!, null!);

            // 40°30' reads as 40.5; version 2 bounds are node positions, so the minimum is the
            // southern node itself, not a cell edge.
            Assert.Equal(40.5, geoid.LatitudeMin, 6);
            Assert.Equal(13.5, geoid.LongitudeMax, 6);
            // 42.5 is one node south of 43.5 and 11.5 is one node east of 10.5, which is node (1,
            // 1) with the value 1 * 10 + 1 = 11, so no interpolation is involved.
            Assert.Equal(11, await geoid.EvaluateHeightAsync(42.5, 11.5), 6);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task A_version_1_grid_reads_the_same_under_a_comma_decimal_culture()
    {
        global::System.Mvvm.ForceApplicationUpdate(new TestApplication());
        var path = WriteGrid("1.0");
        // The current culture is saved here and put back in the finally block, so later tests on
        // the same thread see it unchanged.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma; the header's "40.0000" must still read as 40, and
        // the interpolation must give the same 13.75 as the version 1 test.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var geoid = await IsgGeoid.ParseAsync(path, null!, null!);

            Assert.Equal(40, geoid.LatitudeMin);
            Assert.Equal(14, geoid.LongitudeMax);
            Assert.Equal(13.75, await geoid.EvaluateHeightAsync(42.25, 11.75), 6);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
            File.Delete(path);
        }
    }

    [Fact]
    public async Task A_split_tile_holds_the_rows_its_header_declares()
    {
        global::System.Mvvm.ForceApplicationUpdate(new TestApplication());
        var path = WriteGrid("1.0");
        // The tiles go into a fresh random folder, which is deleted with its contents afterwards.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            var geoid = await IsgGeoid.ParseAsync(path, null!, null!);
            // Four tiles: two rows of two; the northern tile ends above the last grid row.
            var tiles = await geoid.SplitAsync(new FileInfo(path).Length / 4 + 1, folder, false);

            // The first tile is parsed as a grid of its own, so its header must describe the rows
            // that follow it.
            var tile = await IsgGeoid.ParseAsync(tiles[0], null!, null!);
            // This counts the non-blank lines after the end_of_head line, that is, the data rows
            // actually written.
            var dataRows = File.ReadAllLines(tiles[0]).SkipWhile(l => !l.StartsWith("end_of_head")).Skip(1).Count(l => l.Trim().Length > 0);
            // The header's row count and the written data rows are compared together; both must be
            // 2.
            Assert.Equal((2, 2), (tile.NumberOfRows, dataRows));
        }
        finally
        {
            File.Delete(path);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task A_grid_within_the_size_limit_is_copied_and_its_copy_in_the_output_folder_returned()
    {
        global::System.Mvvm.ForceApplicationUpdate(new TestApplication());
        var path = WriteGrid("1.0");
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            var geoid = await IsgGeoid.ParseAsync(path, null!, null!);
            // The limit is exactly the file's length, so the grid is not split: it is copied under
            // its own name into the folder, and the result is a one-element list.
            var tiles = await geoid.SplitAsync(new FileInfo(path).Length, folder, false);

            Assert.Equal([Path.Combine(folder, Path.GetFileName(path))], tiles);
            Assert.True(File.Exists(tiles[0]));
        }
        finally
        {
            File.Delete(path);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task An_unknown_format_version_is_refused()
    {
        global::System.Mvvm.ForceApplicationUpdate(new TestApplication());
        // Format "3.0" makes ParseAsync throw NotSupportedException before any height can be read.
        var path = WriteGrid("3.0");
        try
        {
            await Assert.ThrowsAsync<NotSupportedException>(() => IsgGeoid.ParseAsync(path, null!, null!));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// This minimal application is also its own service container; IsMainThread is true and every
    /// UI invocation runs its action at once on the calling thread.
    /// </summary>
    private sealed class TestApplication : IApplication, IAppServiceContainer
    {
        public bool IsAdmin => false;
        public string Version => "1";
        public string CompanyWebsite => string.Empty;
        public string Description => string.Empty;
        public string Company => string.Empty;
        public string Title => string.Empty;
        public string Copyright => string.Empty;
        public ApplicationPlatform Platform => default;
        public bool IsMainThread => true;
        public IAppServiceContainer Ioc => this;
        public T Get<T>() where T : class => (T)Get(typeof(T));
        /// <summary>
        /// Only ILoggerFactory is served; any other type gets null, and Get&lt;T&gt; passes that
        /// null on through its cast.
        /// </summary>
        public object Get(Type type) => type == typeof(ILoggerFactory) ? NullLoggerFactory.Instance : null;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        public void BeginInvokeOnUI(Action action) => action();
        public Task InvokeOnUIAsync(Action action) { action(); return Task.CompletedTask; }
        public Task InvokeOnUIAsync(Func<Task> action) => action();
        public Task<T> InvokeOnUIAsync<T>(Func<Task<T>> action) => action();
        public Task<T> InvokeOnUIAsync<T>(Func<T> action) => Task.FromResult(action());
        public void InvokeOnUI(Action action) => action();
    }
}
