/*
 * Keeps a local SQLite database of coordinate system definitions in the gpkg_spatial_ref_sys
 * table, together with recently used SRIDs, areas of use and time-dependent Helmert parameters.
 * Each public async entry point first awaits EnsureConnection, which lazily opens the database
 * under a semaphore. Before opening, it extracts the bundled archive when the file is absent, or
 * rebuilds the file when seeded tables are missing; it then creates the tables and loads the datum
 * shifts into memory. Searches build LIKE queries and retry by splitting the text into parts, then
 * rank rows by how the words match. Lookups turn stored WKT into CoordinateSystem objects through
 * the factory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SQLite;
using Galsanex.Model;
using Galsanex.Data.GeoPackage;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using DorneBex.Gis; using Galsanex.ViewModel;
using Galsanex.Properties;
using Info = ProjNet.CoordinateSystems.Info;

namespace Galsanex.Data;

public class CoordinateSystemsCache : ICoordinateSystemsCache, IAsyncDisposable
{
    /// <summary>
    /// Null until EnsureConnectionCore opens it; every member that dereferences it with ! awaits
    /// EnsureConnection first.
    /// </summary>
    SQLiteAsyncConnection? _localCacheConnection;

    // Statically-seeded Helmert (Bursa-Wolf) parameters keyed by SRID. Loaded lazily, once, from the
    // seeded crs_helmert_transform table.
    Dictionary<long, CrsDatumShiftParameters>? _datumShifts;
    /// <summary>
    /// Set by the first GetDatumShift call that finds no dictionary, so only that call starts a
    /// background connection. Later calls just return null until the shifts are loaded.
    /// </summary>
    bool _datumShiftLoadKickedOff;
    /// <summary>
    /// Serializes EnsureConnection so that two concurrent first calls cannot both extract, replace
    /// or open the database file.
    /// </summary>
    readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Memoizes area-of-use lookups per SRID, including null for SRIDs with no row, so a known miss
    /// is not queried again.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<long, CrsAreaOfUse?> _areaOfUseCache = new();

    /// <summary>
    /// When false, a missing database is left empty instead of being seeded with the bundled definitions.
    /// </summary>
    public bool SeedDatabaseOnCreate { get; set; } = true;

    /// <summary>
    /// Touches no files; the database path is fixed here from the settings directory, and nothing
    /// is opened until the first EnsureConnection.
    /// </summary>
    public CoordinateSystemsCache(ILocations locations, ILogger logger)
    {
        Locations = locations;
        Logger = logger;

        Factory = new();
        Filepath = Path.Combine(locations.SettingsDirectory, "spatial_references.db");
    }

    public string Filepath { get; }

    protected internal CoordinateSystemFactory Factory { get; }
    protected ILocations Locations { get; }
    protected ILogger Logger { get; }

    /// <summary>
    /// Writes the definition under the given SRID, then records it as recently used with the
    /// current time.
    /// </summary>
    public async Task Add(IInfo coordinateSystem, int srid)
    {
        Logger.LogDebug("Adding SRID {Srid} to cache", srid);
        await EnsureConnection().ConfigureAwait(false);

        await _localCacheConnection!.InsertAsync(ToSpatialReferenceSystem(coordinateSystem, srid)).ConfigureAwait(false);
        await UpdateRecentlyUsed(srid, coordinateSystem);
    }

    /// <summary>
    /// Primary-key lookup on srs_id. A missing row, or a row with no definition, yields null
    /// without calling the factory. Only a successful match is marked as recent.
    /// </summary>
    public async Task<CoordinateSystem?> Lookup(long srid, bool markAsRecent = false)
    {
        await EnsureConnection().ConfigureAwait(false);

        var result = await _localCacheConnection!.FindAsync<GeoPackageSpatialReferenceSystem>(srid);
        var match = result?.Definition != null ? CreateFromWkt(result!) : null;

        if (match != null && markAsRecent)
        {
            await UpdateRecentlyUsed(srid, match);
        }

        return match;
    }

    /// <summary>
    /// Upserts one recent_srid row per SRID. An existing row keeps its Favorite flag, and keeps its
    /// stored name when the coordinate system has none; only the timestamp always changes.
    /// </summary>
    async Task UpdateRecentlyUsed(long srid, IInfo coordinateSystem)
    {
        var existing = await _localCacheConnection!.FindAsync<RecentlyUsedSrid>(srid);

        existing ??= new RecentlyUsedSrid { Srid = srid };

        existing.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        if (coordinateSystem.Name != null)
        {
            existing.Name = coordinateSystem.Name;
        }

        Logger.LogDebug("Adding {Srid} as a recently used coordinate system", srid);
        await _localCacheConnection!.InsertOrReplaceAsync(existing);
    }

    /// <summary>
    /// Same as the full overload with no type filters.
    /// </summary>
    public Task<IEnumerable<CoordinateSystem>> Search(string text) => Search(text, false);

    public async Task<IEnumerable<CoordinateSystem>> Search(string text, bool filterGeographic, bool filterGeocentric = false, bool filterProjected = false)
    {
        var rows = await SearchRows(text, filterGeographic, filterGeocentric, filterProjected).ConfigureAwait(false);
        // Select is deferred, so each row's WKT is parsed by CreateFromWkt only when the caller
        // enumerates the result.
        return rows.Select(CreateFromWkt);
    }

    /// <summary>
    /// Returns only the id and name of each matching row, so no WKT is parsed, unlike Search.
    /// Cancellation is checked after the query.
    /// </summary>
    public async Task<IReadOnlyList<CoordinateSystemMatch>> SearchMatches(string text, bool filterGeographic, bool filterGeocentric = false, bool filterProjected = false, CancellationToken cancellationToken = default)
    {
        var rows = await SearchRows(text, filterGeographic, filterGeocentric, filterProjected, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var matches = new List<CoordinateSystemMatch>(rows.Count);

        foreach (var row in rows)
        {
            matches.Add(new CoordinateSystemMatch(row.SrsId, row.Name));
        }

        return matches;
    }

    /// <summary>
    /// Text containing a space goes straight to the word search; otherwise the whole text is
    /// matched as one substring of srs_name. When that finds nothing, the text is split into parts
    /// and retried.
    /// </summary>
    async Task<List<GeoPackageSpatialReferenceSystem>> SearchRows(string text, bool filterGeographic, bool filterGeocentric, bool filterProjected, CancellationToken cancellationToken = default)
    {
        await EnsureConnection().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        if (!string.IsNullOrEmpty(text) && text.Contains(" "))
        {
            var words = text.Split(' ');

            if (words.Length > 1)
            {
                return await SearchRows(words, filterGeographic, filterGeocentric, filterProjected, true, cancellationToken).ConfigureAwait(false);
            }
        }

        var filterOptions = GetFilterOptions(filterGeographic, filterGeocentric, filterProjected);

        string sql;

        // The type filters are ANDed as one OR group. For example, geographic plus projected gives
        // "srs_name like @s and (definition like 'GEOGCS[%' or definition like 'PROJCS[%')".
        if (filterOptions.Count > 0)
        {
            sql = "select * from gpkg_spatial_ref_sys where srs_name like @s";
            var queryBuilder = AddFilterClauses(sql, filterOptions);
            queryBuilder.AppendLine(" order by srs_id");
            sql = queryBuilder.ToString();
        }
        else
        {
            sql = "select * from gpkg_spatial_ref_sys where srs_name like @s order by srs_id";
        }

        Logger.LogDebug("{Query}", sql);

        // Wrapping in % makes this a substring match; a null or empty text gives "%%", which
        // matches every name.
        var results = await _localCacheConnection!.QueryAsync<GeoPackageSpatialReferenceSystem>(sql, ["%" + text + "%"]);
        cancellationToken.ThrowIfCancellationRequested();

        // Attempt to separate text on WKT capitalization
        if (results.Count == 0 && text is { Length: > 1 })
        {
            var parts = SeparateParts(text);

            if (parts is { Length: > 1})
            {
                return await SearchRows(parts, filterGeographic, filterGeocentric, filterProjected, true, cancellationToken).ConfigureAwait(false);
            }
        }

        return results;
    }

    /// <summary>
    /// Joins the options with " or " inside parentheses after " and ". The flag named first is
    /// actually true once an option has been written. AppendLine only adds whitespace between
    /// clauses.
    /// </summary>
    static StringBuilder AddFilterClauses(string startSql, List<string> filterOptions)
    {
        var queryBuilder = new StringBuilder();
        queryBuilder.Append(startSql + " and (");
        var first = false;

        foreach (var option in filterOptions)
        {
            if (first)
            {
                queryBuilder.Append(" or ");
            }

            queryBuilder.AppendLine(option);
            first = true;
        }

        queryBuilder.Append(")");
        return queryBuilder;
    }

    /// <summary>
    /// Each flag adds a literal test on the WKT keyword prefix of the definition column. No flags
    /// give an empty list, and callers then skip the filter group.
    /// </summary>
    static List<string> GetFilterOptions(bool filterGeographic, bool filterGeocentric, bool filterProjected)
    {
        var options = new List<string>();

        if (filterGeographic)
        {
            options.Add("definition like 'GEOGCS[%'");
        }

        if (filterGeocentric)
        {
            options.Add("definition like 'GEOCCS[%'");
        }

        if (filterProjected)
        {
            options.Add("definition like 'PROJCS[%'");
        }

        return options;
    }

    /// <summary>
    /// Flattens the parts of every word into one array, keeping their order.
    /// </summary>
    string[] SeparateParts(params string[] text)
    {
        var parts = new List<string>();

        foreach (var word in text)
        {
            AggregateSearchTextParts(word, parts);
        }

        return parts.ToArray();
    }

    /// <summary>
    /// Splits a word wherever the character class changes between digit, letter and other, and also
    /// at a lowercase-to-uppercase step inside letters; whitespace ends a part and is dropped.
    /// Example "WGS84UtmZone": "WGS" is flushed at '8'; "84" is flushed at 'U'; "Utm" is flushed at
    /// 'Z' because 'm' is lower and 'Z' upper; "Zone" is flushed at the end.
    /// </summary>
    void AggregateSearchTextParts(string word, ICollection<string> parts)
    {
        TextPartType currentType = TextPartType.None;
        var current = new StringBuilder();
        var lastCharValue = '\0';

        foreach (var theChar in word)
        {
            if (char.IsNumber(theChar))
            {
                currentType = AddSearchPartsIfCharTypeChange(currentType, TextPartType.Number, current, parts, theChar);
            }
            else if (char.IsLetter(theChar))
            {
                if (lastCharValue != '\0' && char.IsLower(lastCharValue) && char.IsUpper(theChar))
                {
                    // Passing Other forces a flush because the previous type is Letter. The
                    // returned type is discarded and set back to Letter, so the letters that
                    // follow stay in the new part.
                    AddSearchPartsIfCharTypeChange(currentType, TextPartType.Other, current, parts, theChar);
                    currentType = TextPartType.Letter;
                }
                else
                {
                    currentType = AddSearchPartsIfCharTypeChange(currentType, TextPartType.Letter, current, parts, theChar);
                }
            }
            else if (char.IsWhiteSpace(theChar))
            {
                // The current type is left unchanged. Because the buffer is now empty, the next
                // character cannot cause a second, empty flush.
                if (current.Length > 0)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                currentType = AddSearchPartsIfCharTypeChange(currentType, TextPartType.Other, current, parts, theChar);
            }

            lastCharValue = theChar;
        }

        // Flushes the last part, which no type change closed.
        if (current.Length > 0)
        {
            parts.Add(current.ToString());
            current.Clear();
        }
    }

    /// <summary>
    /// Emits the buffered part only on a real change of type with a non-empty buffer; None marks
    /// the start of a word, so the first character never flushes. It always appends the character
    /// and returns the new type.
    /// </summary>
    TextPartType AddSearchPartsIfCharTypeChange(TextPartType previousType, TextPartType nextType, StringBuilder sb, ICollection<string> currentParts, char currentChar)
    {
        if (previousType != nextType && previousType != TextPartType.None && sb.Length > 0)
        {
            currentParts.Add(sb.ToString());
            sb.Clear();
        }

        sb.Append(currentChar);

        return nextType;
    }

    async Task<List<GeoPackageSpatialReferenceSystem>> SearchRows(ICollection<string> words, bool filterGeographic, bool filterGeocentric, bool filterProjected, bool nameSearch = true, CancellationToken cancellationToken = default)
    {
        var queryBuilder = new StringBuilder();
        queryBuilder.Append("select * from gpkg_spatial_ref_sys where ");

        var parameters = new List<object>();

        foreach (var word in words)
        {
            var sanitizedWord = word;

            // Exclude members we don't include in our result
            if (sanitizedWord == "_" || word.EqualsIgnoreCase("Feet"))
            {
                continue;
            }

            // For example, "NAD 1983" searches for names containing "NAD" and "83".
            if (sanitizedWord == "1983")
            {
                sanitizedWord = "83";
            }

            if (parameters.Count > 0)
            {
                queryBuilder.Append(" and ");
            }

            // The parameter suffix is the current list count, so each name lines up with the value
            // added on the next line.
            queryBuilder.Append((nameSearch ? "srs_name" : "definition") + $" like @s{parameters.Count}");
            parameters.Add("%" + sanitizedWord + "%");
        }

        var filterOptions = GetFilterOptions(filterGeographic, filterGeocentric, filterProjected);

        if (filterOptions.Count > 0)
        {
            queryBuilder = AddFilterClauses(queryBuilder.ToString(), filterOptions);
        }

        queryBuilder.Append(" order by srs_id");

        var results = await _localCacheConnection!.QueryAsync<GeoPackageSpatialReferenceSystem>(queryBuilder.ToString(), parameters.ToArray());
        cancellationToken.ThrowIfCancellationRequested();

        // Attempt to separate text on WKT capitalization
        if (results.Count == 0 && words.Count > 1)
        {
            var parts = SeparateParts(words.ToArray());

            if (parts.Length > words.Count || nameSearch)
            {
                // Drops blank and "_" parts before the retry.
                parts = parts.Where(p => !string.IsNullOrWhiteSpace(p) && p != "_").ToArray();
                return await SearchRows(parts, filterGeographic, filterGeocentric, filterProjected, false, cancellationToken).ConfigureAwait(false);
            }
        }

        // Each row is scored on its name and on its definition. If the name scores at least as
        // high, its score plus 2 is used, so name matches outrank definition-only matches. Rows
        // scoring 0 are dropped, and the rest are sorted from best to worst.
        return results
            .Select(item =>
            {
                var nameScore = CalculateMatchScore(item.Name, words);
                var definitionScore = CalculateMatchScore(item.Definition, words);

                if (nameScore >= definitionScore)
                {
                    definitionScore = nameScore + 2;
                }

                return (Item: item, Score: definitionScore);
            })
            .Where(result => result.Score > 0)
            .OrderByDescending(result => result.Score)
            .Select(result => result.Item)
            .ToList();
    }

    /// <summary>
    /// Copies a non-blank stored description into Remarks. When the parsed WKT has no positive
    /// authority code, it takes the row's organization id, and the row's organization if no
    /// authority is set.
    /// </summary>
    CoordinateSystem CreateFromWkt(GeoPackageSpatialReferenceSystem s)
    {
        var system = Factory.CreateFromWkt(s.Definition);

        if (system != null && !string.IsNullOrWhiteSpace(s.Description))
        {
            system.Remarks = s.Description;
        }

        if (system != null && system.AuthorityCode <= 0)
        {
            system.AuthorityCode = s.OrganizationId;
            system.Authority ??= s.Organization;
        }

        return system!;
    }

    /// <summary>
    /// Searches each word case-insensitively from where the previous word matched: a hit there
    /// scores 2. Otherwise a case-sensitive match anywhere scores 1 and the search position resets
    /// to 0, and no match at all scores the whole item 0. Example: "UTM zone 10N" with
    /// ["zone","UTM"] gives 2, then 1, so 3.
    /// </summary>
    static int CalculateMatchScore(string item, ICollection<string> searchWords)
    {
        var score = 0;
        var matchIndex = 0;

        foreach (var word in searchWords)
        {
            matchIndex = item.IndexOf(word, matchIndex, StringComparison.OrdinalIgnoreCase);

            if (matchIndex == -1)
            {
                if (!item.Contains(word))
                {
                    return 0;
                }

                score++;
            }
            else
            {
                score+=2;
            }

            matchIndex = Math.Max(0, matchIndex);
        }

        return score;
    }

    /// <summary>
    /// Uses the default limit of 10.
    /// </summary>
    Task<IEnumerable<IRecentSridInfo>> ICoordinateSystemsCache.GetRecent() => GetRecent();

    /// <summary>
    /// Newest first by last_used; the integer limit is interpolated into the SQL. An empty table
    /// yields a single WGS 84 entry that is not written to the database.
    /// </summary>
    public async Task<IEnumerable<IRecentSridInfo>> GetRecent(int limit = 10)
    {
        await EnsureConnection().ConfigureAwait(false);

        var results = await _localCacheConnection!.QueryAsync<RecentlyUsedSrid>($"select * from recent_srid order by last_used desc limit {limit}");

        if (results?.Count > 0)
        {
            return results;
        }

        return new RecentlyUsedSrid { Name = "WGS 84", Srid = SpatialReferenceDirectory.Wgs84Srid, Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }.Yield();
    }

    /// <summary>
    /// Closes the open connection, if any; nothing happens when none was opened.
    /// </summary>
    public async Task Close()
    {
        if (_localCacheConnection != null)
        {
            Logger.LogDebug("Closing spatial reference cache connection");
            await _localCacheConnection.CloseAsync();
        }
    }

    /// <summary>
    /// A null entry is ignored. Otherwise the caller's object gets the current timestamp before
    /// being upserted.
    /// </summary>
    public async Task UpdateRecent(IRecentSridInfo recentlyUsed)
    {
        if (recentlyUsed == null)
        {
            return;
        }

        await EnsureConnection().ConfigureAwait(false);
        recentlyUsed.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await _localCacheConnection!.InsertOrReplaceAsync(recentlyUsed);
    }

    /// <summary>
    /// A cached entry is returned without touching the database. When the read throws, null is
    /// returned without caching, so a later call tries again.
    /// </summary>
    public async Task<CrsAreaOfUse?> GetAreaOfUse(long srid)
    {
        if (_areaOfUseCache.TryGetValue(srid, out var cached))
        {
            return cached;
        }

        await EnsureConnection().ConfigureAwait(false);

        CrsAreaOfUse? result = null;

        try
        {
            var row = await _localCacheConnection!.FindAsync<CrsAreaOfUseRow>(srid).ConfigureAwait(false);

            if (row != null)
            {
                result = new CrsAreaOfUse(row.South, row.North, row.West, row.East, row.Name);
            }
        }
        catch (Exception ex)
        {
            // The table is absent when the seeded database predates area-of-use support.
            Logger.LogDebug(ex, "Failed to read area of use for SRID {Srid}", srid);
            return null;
        }

        _areaOfUseCache[srid] = result;
        return result;
    }

    /// <summary>
    /// Synchronous, so it returns null both for an unknown SRID and while the shifts are not loaded
    /// yet. The dictionary is filled inside EnsureConnectionCore, so it is still null only while no
    /// connection has been opened.
    /// </summary>
    public CrsDatumShiftParameters? GetDatumShift(long srid)
    {
        var dict = _datumShifts;

        if (dict == null)
        {
            if (!_datumShiftLoadKickedOff)
            {
                _datumShiftLoadKickedOff = true;
                // Opening the connection also loads the shifts; the task is not awaited, and its
                // failures go to the logger.
                EnsureConnection().SafeFireAndForget(Logger);
            }

            return null;
        }

        return dict.GetValueOrDefault(srid);
    }

    // Loads the time-dependent Helmert shifts from the seeded table, once.
    async Task EnsureDatumShiftsLoadedAsync()
    {
        // Already loaded, by this connection or an earlier one.
        if (_datumShifts != null)
        {
            return;
        }

        var shifts = new Dictionary<long, CrsDatumShiftParameters>();

        try
        {
            var rows = await _localCacheConnection!.Table<CrsHelmertRow>().ToListAsync().ConfigureAwait(false);

            foreach (var row in rows)
            {
                // A later row with the same SRID overwrites an earlier one.
                shifts[row.Srid] = row.ToParameters();
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load time-dependent datum shifts; falling back to static parameters");
        }

        // Set even after a failure, so an empty dictionary is kept and loading is not retried.
        _datumShifts = shifts;
    }

    /// <summary>
    /// With no open connection there is nothing to release.
    /// </summary>
    public ValueTask DisposeAsync() => _localCacheConnection?.TryDisposeAsync() ?? ValueTask.CompletedTask;

    public async Task Add(IEnumerable<IInfo> coordinateSystems)
    {
        await EnsureConnection().ConfigureAwait(false);

        // Each SRID comes from the authority code cast to int, and all rows are inserted in one
        // transaction.
        await _localCacheConnection!.InsertAllAsync(coordinateSystems.Select(c => ToSpatialReferenceSystem(c, (int)c.AuthorityCode)), true);
    }

    /// <summary>
    /// The description prefers non-blank Remarks, then a non-blank Alias, else null. CreateFromWkt
    /// later puts it back into Remarks.
    /// </summary>
    static GeoPackageSpatialReferenceSystem ToSpatialReferenceSystem(IInfo coordinateSystem, int srid)
    {
        var description = coordinateSystem.Remarks switch
        {
            { } remarks when !string.IsNullOrWhiteSpace(remarks) => remarks,
            _ => coordinateSystem.Alias is { } alias && !string.IsNullOrWhiteSpace(alias) ? alias : null
        };

        return new GeoPackageSpatialReferenceSystem
        {
            Definition = coordinateSystem.WKT,
            Name = coordinateSystem.Name,
            SrsId = srid,
            Organization = coordinateSystem.Authority,
            OrganizationId = coordinateSystem.AuthorityCode,
            Description = description
        };
    }

    /// <summary>
    /// One row per SRID, holding the last-used time in Unix milliseconds, a favorite flag and a
    /// display name.
    /// </summary>
    [Table("recent_srid")]
    public class RecentlyUsedSrid : IRecentSridInfo
    {
        [Column("srs_id"), PrimaryKey, NotNull]
        public long Srid { get; set; }
        [Column("last_used")]
        public long Timestamp { get; set; }
        [Column("favorite")]
        public bool Favorite { get; set; }
        [Column("name")]
        public string? Name { get; set; }
    }

    /// <summary>
    /// Bounding box of the area of use for one SRID, read by GetAreaOfUse.
    /// </summary>
    [Table("crs_area_of_use")]
    public class CrsAreaOfUseRow
    {
        [Column("srs_id"), PrimaryKey, NotNull]
        public long Srid { get; set; }
        [Column("south")]
        public double South { get; set; }
        [Column("north")]
        public double North { get; set; }
        [Column("west")]
        public double West { get; set; }
        [Column("east")]
        public double East { get; set; }
        [Column("name")]
        public string? Name { get; set; }
    }

    /// <summary>
    /// Seven Helmert parameters, their rates of change and a reference epoch, stored per SRID.
    /// </summary>
    [Table("crs_helmert_transform")]
    public class CrsHelmertRow
    {
        [Column("srs_id"), PrimaryKey, NotNull]
        public long Srid { get; set; }
        [Column("tx")]
        public double Tx { get; set; }
        [Column("ty")]
        public double Ty { get; set; }
        [Column("tz")]
        public double Tz { get; set; }
        [Column("rx")]
        public double Rx { get; set; }
        [Column("ry")]
        public double Ry { get; set; }
        [Column("rz")]
        public double Rz { get; set; }
        [Column("scale_ppm")]
        public double ScalePpm { get; set; }
        [Column("rate_tx")]
        public double RateTx { get; set; }
        [Column("rate_ty")]
        public double RateTy { get; set; }
        [Column("rate_tz")]
        public double RateTz { get; set; }
        [Column("rate_rx")]
        public double RateRx { get; set; }
        [Column("rate_ry")]
        public double RateRy { get; set; }
        [Column("rate_rz")]
        public double RateRz { get; set; }
        [Column("rate_scale_ppm")]
        public double RateScalePpm { get; set; }
        [Column("ref_epoch")]
        public double RefEpoch { get; set; }

        /// <summary>
        /// Arguments are positional, so their order has to match the CrsDatumShiftParameters
        /// constructor.
        /// </summary>
        public CrsDatumShiftParameters ToParameters() => new(
            Tx, Ty, Tz, Rx, Ry, Rz, ScalePpm,
            RateTx, RateTy, RateTz, RateRx, RateRy, RateRz, RateScalePpm, RefEpoch);

        /// <summary>
        /// Inverse of ToParameters; RefEpoch is taken from ReferenceEpoch.
        /// </summary>
        public static CrsHelmertRow From(long srid, CrsDatumShiftParameters p) => new()
        {
            Srid = srid,
            Tx = p.Tx,
            Ty = p.Ty,
            Tz = p.Tz,
            Rx = p.Rx,
            Ry = p.Ry,
            Rz = p.Rz,
            ScalePpm = p.ScalePpm,
            RateTx = p.RateTx,
            RateTy = p.RateTy,
            RateTz = p.RateTz,
            RateRx = p.RateRx,
            RateRy = p.RateRy,
            RateRz = p.RateRz,
            RateScalePpm = p.RateScalePpm,
            RefEpoch = p.ReferenceEpoch
        };
    }

    /// <summary>
    /// The lock is held across the whole setup, including archive extraction and file replacement.
    /// Callers that arrive later wait, then find the connection already open.
    /// </summary>
    async Task EnsureConnection()
    {
        await _connectionLock.WaitAsync().ConfigureAwait(false);

        try
        {
            await EnsureConnectionCore().ConfigureAwait(false);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// The file is created or replaced before this class opens its own connection to it.
    /// CreateTableAsync then makes sure all four tables exist, even when seeding is off. The shifts
    /// are loaded last because they need the open connection.
    /// </summary>
    async Task EnsureConnectionCore()
    {
        if (_localCacheConnection == null)
        {
            Logger.LogDebug("Establishing SQL connection to spatial reference cache");

            if (!File.Exists(Filepath))
            {
                await CreateDefaultSpatialReferenceDatabase();
            }
            else
            {
                await ReplaceDatabaseIfMissingAreaOfUse();
            }

            _localCacheConnection = new SQLiteAsyncConnection(Filepath);
            await _localCacheConnection.CreateTableAsync<GeoPackageSpatialReferenceSystem>().ConfigureAwait(false);
            await _localCacheConnection.CreateTableAsync<RecentlyUsedSrid>().ConfigureAwait(false);
            await _localCacheConnection.CreateTableAsync<CrsAreaOfUseRow>().ConfigureAwait(false);
            await _localCacheConnection.CreateTableAsync<CrsHelmertRow>().ConfigureAwait(false);
            await EnsureDatumShiftsLoadedAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The order matters: the recents are read before the file is deleted, the bundled database is
    /// extracted, and the recents are written back into it.
    /// </summary>
    async Task ReplaceDatabaseIfMissingAreaOfUse()
    {
        // If the seeded database lacks area-of-use data or the Helmert table it predates that support.
        // Delete it and rebuild rather than failing or patching a stale copy. The replacement is
        // best-effort—if the database is still held open, we leave the existing file alone rather than crash.
        if (!SeedDatabaseOnCreate || !IsMissingSeededData())
        {
            return;
        }

        if (IsFileInUse(Filepath))
        {
            Logger.LogWarning("Spatial reference database is missing area-of-use data but is currently in use; leaving it in place");
            return;
        }

        Logger.LogInformation("Spatial reference database is missing area-of-use data; replacing it with the bundled version");

        // Recently used entries exist only in the old file, so they must be read before it is
        // deleted.
        var recents = ReadRecentlyUsed();

        try
        {
            File.Delete(Filepath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.LogWarning(ex, "Could not delete the spatial reference database (it may be in use); leaving it in place");
            return;
        }

        await CreateDefaultSpatialReferenceDatabase();
        RestoreRecentlyUsed(recents);
    }

    /// <summary>
    /// Tries an exclusive read-write open; an IO or access failure is taken to mean something else
    /// holds the file.
    /// </summary>
    static bool IsFileInUse(string path)
    {
        try
        {
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    // True if the seeded database lacks required data—area of use or the Helmert table
    bool IsMissingSeededData()
    {
        // The area table must exist and have rows, while the Helmert table only has to exist. Any
        // inspection error counts as "not missing", so the file is kept.
        try
        {
            using var connection = new SQLiteConnection(Filepath, SQLiteOpenFlags.ReadOnly);
            return IsTableMissingOrEmpty(connection, "crs_area_of_use") || !TableExists(connection, "crs_helmert_transform");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to inspect spatial reference database for seeded data; leaving it in place");
            return false;
        }
    }

    static bool TableExists(SQLiteConnection connection, string tableName)
    {
        // The table name is bound as a parameter.
        var count = connection.ExecuteScalar<int>(
            "select count(*) from sqlite_master where type='table' and name=?", tableName);

        return count > 0;
    }

    static bool IsTableMissingOrEmpty(SQLiteConnection connection, string tableName)
    {
        if (!TableExists(connection, tableName))
        {
            return true;
        }

        // The table name is interpolated; the only caller passes a constant.
        return connection.ExecuteScalar<int>($"select count(*) from {tableName}") == 0;
    }

    /// <summary>
    /// Returns null when the recent_srid table is absent or the read fails, and RestoreRecentlyUsed
    /// then does nothing.
    /// </summary>
    List<RecentlyUsedSrid>? ReadRecentlyUsed()
    {
        try
        {
            using var connection = new SQLiteConnection(Filepath, SQLiteOpenFlags.ReadOnly);
            var hasTable = connection.ExecuteScalar<int>(
                "select count(*) from sqlite_master where type='table' and name='recent_srid'") > 0;

            return hasTable ? connection.Table<RecentlyUsedSrid>().ToList() : null;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Could not preserve recently-used coordinate systems before replacing the database");
            return null;
        }
    }

    void RestoreRecentlyUsed(List<RecentlyUsedSrid>? recents)
    {
        if (recents is not { Count: > 0 })
        {
            return;
        }

        try
        {
            using var connection = new SQLiteConnection(Filepath, true);
            connection.CreateTable<RecentlyUsedSrid>();
            // OR REPLACE lets the saved rows overwrite any rows in the new file that have the same
            // srs_id.
            connection.InsertAll(recents, "OR REPLACE");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to restore recently-used coordinate systems after replacing the database");
        }
    }

    /// <summary>
    /// Creates the settings directory if needed, and gives up with an error when it is not
    /// configured. When seeding is on, it writes the bundled archive to a temporary zip, extracts
    /// it into the settings directory and deletes the zip.
    /// </summary>
    async Task CreateDefaultSpatialReferenceDatabase()
    {
        if (!Directory.Exists(Locations.SettingsDirectory))
        {
            if (string.IsNullOrWhiteSpace(Locations.SettingsDirectory))
            {
                Logger.LogError("Settings directory is not configured, cannot create spatial reference cache");
                return;
            }

            Directory.CreateDirectory(Locations.SettingsDirectory);
        }

        if (SeedDatabaseOnCreate)
        {
            var tmpPath = Path.Combine(Locations.SettingsDirectory, "spatial.zip");

            // A leftover zip from an interrupted run is deleted so that the write below starts
            // clean.
            if (File.Exists(tmpPath))
            {
                Logger.LogError("Spatial reference archive already exists");
                File.Delete(tmpPath);
            }

            Logger.LogDebug($"Extracting the default spatial reference cache to {tmpPath}");
            
            var zippedSamples = Resources.spatial_references;
            await Task.Run(() => File.WriteAllBytes(tmpPath, zippedSamples!)).ConfigureAwait(false);
        
            ZipFile.ExtractToDirectory(tmpPath, Locations.SettingsDirectory!);
            File.Delete(tmpPath);
            Logger.LogInformation("Created the default spatial reference cache");
        }
    }

    /// <summary>
    /// None marks the start of a word, so the first character never causes a flush.
    /// </summary>
    enum TextPartType
    {
        None,
        Number,
        Letter,
        Whitespace,
        Other
    }
}
