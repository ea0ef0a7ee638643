using System.Reactive.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using GARRINIX.CoordinateSystems;
using GARRINIX.Geometry;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using Galsanex.Data;
using Galsanex.Data.Import;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Configuration;

public class SpatialReferenceSearchViewModel : ScreenViewModel<SpatialReferenceSearchMessage>
{
    private AsyncRelayCommand? _okCommand;
    private AsyncRelayCommand? _closeCommand;
    private AsyncRelayCommand? _clearSearchCommand;
    private AsyncRelayCommand? _showSelectedDetailsCommand;
    private ReadOnlyObservableCollection<CoordinateSystemViewModel> _searchResults = null!;
    private readonly SourceCache<CoordinateSystemViewModel, long> _searchResultsSource = new(d => d.Srid);
    private (string Text, bool Geographic, bool Geocentric, bool Projected, bool ExtentFiltered)? _lastExecutedQuery;
    private CoordinateExtent? _dataExtent;
    private const int MaxExtentFilterCandidates = 500;
    private CancellationTokenSource? _searchCancellation;
    private bool _initializing = true;
    private readonly object _searchGate = new();

    public SpatialReferenceSearchViewModel(ICoordinateSystemsCache coordinateSystemsCache, ISpatialReferenceDirectory directory, ISpatialReferenceServices spatialServices, ILogger logger, IApplication app)
        : base(logger)
    {
        CoordinateSystemsCache = coordinateSystemsCache;
        Directory = directory;
        SpatialServices = spatialServices;
        App = app;

        // Typing is throttled to 300 ms, so a new search starts only after input pauses, not once
        // per keystroke.
        this.WhenPropertyChanged(v => v.SearchText)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .SubscribeAsync(OnThrottledSearchTextChanged)
            .DisposeWith(this);

        // The in-flight search source is taken with an atomic exchange, so teardown and a
        // concurrent InvalidateSearch cannot both dispose the same source.
        System.Reactive.Disposables.Disposable.Create(() =>
        {
            // Cancel and release any search still in flight.
            System.Threading.CancellationTokenSource? toDispose =
                Interlocked.Exchange(ref _searchCancellation, null);
            if (toDispose is null)
            {
                return;
            }

            toDispose.Cancel();
            toDispose.Dispose();
        }).DisposeWith(this);

        CreateSearchResults();
    }

    private void CreateSearchResults()
    {
        _searchResultsSource.DisposeWith(this);
        SearchResultsCache = _searchResultsSource
            .AsObservableCache()
            .DisposeWith(this);

        _searchResultsSource
            .Connect()
            .SortBy(d => d.Srid)
            .ObserveOnUI(App)
            .Bind(out _searchResults, 25, true)
            .Subscribe()
            .DisposeWith(this);
    }

    private async Task OnThrottledSearchTextChanged(PropertyValue<SpatialReferenceSearchViewModel, string?> obj)
    {
        // Text set during OnAppearing is ignored here because OnAppearing runs one search itself
        // once setup is finished.
        if (_initializing)
        {
            return;
        }

        Logger.LogDebug("Searching spatial references for: {0}", obj.Value);
        await InvalidateSearch().ConfigureAwait(false);
    }

    public IApplication App { get; }
    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    public ICoordinateSystemsCache CoordinateSystemsCache { get; }
    public ISpatialReferenceDirectory Directory { get; }
    public ISpatialReferenceServices SpatialServices { get; }
    public AsyncRelayCommand OkCommand => _okCommand ??= new AsyncRelayCommand(SelectOk, CanSelectOk);
    public ReadOnlyObservableCollection<CoordinateSystemViewModel> SearchResults => _searchResults;
    public IObservableCache<CoordinateSystemViewModel, long> SearchResultsCache { get; private set; } = null!;

    public string? SearchText
    {
        get;
        set => SetProperty(ref field, value);
    }

    public CoordinateSystemViewModel? Selected
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                _okCommand?.InvalidateCanExecute();
            }
        }
    }

    public override async Task OnAppearing(SpatialReferenceSearchMessage message)
    {
        // Message flags can only switch these filters on; a filter already set on this instance
        // stays set.
        if (message.FilterGeographic) FilterGeographic = true;
        if (message.FilterProjected) FilterProjected = true;

        if (!Equals(_dataExtent, message.DataExtent))
        {
            lock (_searchGate)
            {
                _lastExecutedQuery = null;
            }
        }

        _dataExtent = message.DataExtent;
        if (_dataExtent is not null)
        {
            // The extent filter is taken from the message only when an extent is present; without
            // one the filter flag keeps its current value.
            FilterToDataExtent = message.FilterToDataExtent;
        }

        OnPropertyChanged(nameof(HasDataExtent));

        if (!string.IsNullOrEmpty(message.InitialSearchText))
        {
            SearchText = message.InitialSearchText;
        }

        // The flag is cleared only after every filter and the text are set, so those setters do
        // not each start their own search. The one search runs at the end.
        _initializing = false;

        await base.OnAppearing(message).ConfigureAwait(false);
        await InvalidateSearch().ConfigureAwait(false);
    }

    private void RememberSearchState()
    {
        if (Message is null)
        {
            return;
        }

        Message.LastSearchText = SearchText;
        Message.LastFilterGeographic = FilterGeographic;
        Message.LastFilterProjected = FilterProjected;
        Message.LastFilterToDataExtent = FilterToDataExtent;
    }

    public AsyncRelayCommand ShowSelectedDetailsCommand => _showSelectedDetailsCommand ??= new AsyncRelayCommand(ShowDetails);

    private async Task ShowDetails()
    {
        CoordinateSystem? coordinateSystemDetails = null;
        if (Selected is not null)
        {
            coordinateSystemDetails = await Selected.GetCoordinateSystem().ConfigureAwait(false);
        }

        if (coordinateSystemDetails is not null && coordinateSystemDetails.WKT is not null)
        {
            await UserNotification.ShowNormal(coordinateSystemDetails.WKT, Selected?.Text);
        }
        else
        {
            await ToastNotification.ShowWarning(StringResources.SpatialRef_NoDetailsAvailable);
        }
    }

    public AsyncRelayCommand ClearSearchCommand => _clearSearchCommand ??= new AsyncRelayCommand(ClearSearch);

    public bool IsSearching
    {
        get;
        set => SetProperty(ref field, value);
    }

    private Task ClearSearch()
    {
        SearchText = string.Empty;
        return Task.CompletedTask;
    }

    #region Filtering
    public bool FilterGeographic
    {
        get;
        set
        {
            if (SetProperty(ref field, value) && !_initializing)
            {
                InvalidateSearch().SafeFireAndForget(Logger);
            }
        }
    }

    public bool FilterGeocentric
    {
        get;
        set
        {
            if (SetProperty(ref field, value) && !_initializing)
            {
                InvalidateSearch().SafeFireAndForget(Logger);
            }
        }
    }

    public bool FilterProjected
    {
        get;
        set
        {
            if (SetProperty(ref field, value) && !_initializing)
            {
                InvalidateSearch().SafeFireAndForget(Logger);
            }
        }
    }

    public bool FilterToDataExtent
    {
        get;
        set
        {
            if (SetProperty(ref field, value) && !_initializing)
            {
                InvalidateSearch().SafeFireAndForget(Logger);
            }
        }
    }

    /// <summary>True when the screen was opened with a coordinate extent to filter against.</summary>
    public bool HasDataExtent => _dataExtent is not null;

    private async Task InvalidateSearch()
    {
        // Skip a search identical to the last one; otherwise supersede the search in flight.
        (string Text, bool Geographic, bool Geocentric, bool Projected, bool ExtentFiltered) query = (SearchText ?? string.Empty, FilterGeographic, FilterGeocentric, FilterProjected, FilterToDataExtent && _dataExtent.HasValue);
        System.Threading.CancellationTokenSource newCancellation = new();
        CancellationTokenSource? old;
        lock (_searchGate)
        {
            // Both the duplicate check and the swap of the cancellation source happen under one
            // lock, so two concurrent invalidations cannot both pass the check against the same
            // last query or both install themselves as the current search.
            if (_lastExecutedQuery is { } last &&
                last.Text == query.Text &&
                last.Geographic == query.Geographic &&
                last.Geocentric == query.Geocentric &&
                last.Projected == query.Projected &&
                last.ExtentFiltered == query.ExtentFiltered)
            {
                // The source created above was never published, so it is released here rather than
                // left for the finalizer.
                newCancellation.Dispose();
                return;
            }

            _lastExecutedQuery = query;
            // The exchanged source becomes the identity of the current search; OwnsSearch and
            // PublishResults compare against it by reference, so each search must keep its own
            // instance.
            old = Interlocked.Exchange(ref _searchCancellation, newCancellation);
        }

        if (old is not null)
        {
            // Cancelling the previous search happens outside the lock because CancelAsync runs
            // that search's registered callbacks, which must not run while the gate is held.
            await old.CancelAsync().ConfigureAwait(false);
            old.Dispose();
        }

        IsSearching = true;

        try
        {
            // The local copy pins this search's own source; _searchCancellation may be replaced by
            // a newer search at any await below.
            var searchCancellation = newCancellation;
            var cancellationToken = searchCancellation.Token;
            string? searchText = SearchText;

            // A numeric search term first resolves as an EPSG code through the EPSG
            // registry, so entering a code finds that system even when the code does
            // not appear in WKT. EPSG codes are authority-specific: an ESRI or IGNF
            // numeric identifier must not resolve through the EPSG registry.
            if (int.TryParse(searchText, out int epsgCode))
            {
                try
                {
                    var epsgMatch = await Directory.LookupCoordinateSystem(epsgCode, SpatialReferenceAuthority.Epsg);
                    // The registry lookup takes no token, so cancellation is checked after it
                    // returns to stop a superseded search from publishing an EPSG hit.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (epsgMatch is not null)
                    {
                        PublishResults(searchCancellation, [ToViewModel(epsgMatch)]);
                        return;
                    }

                    Logger.LogDebug($"Failed to lookup {epsgCode}");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Failed to look up SRID {epsgCode}");
                    Logger.LogError(ex, "Failed to look up SRID");
                }
            }

            // With the extent filter enabled, the confidence indicator needs the area
            // of use of every match, and resolving that for thousands of matches would
            // dump their WKT into the CRS cache. Keep the list confidence-free and
            // filter to overlapping matches only.
            if (FilterToDataExtent && _dataExtent is not null)
            {
                IEnumerable<CoordinateSystem>? baseResults = await CoordinateSystemsCache
                    .Search(searchText, FilterGeographic, FilterGeocentric, FilterProjected)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                if (baseResults is null)
                {
                    PublishResults(searchCancellation, null);
                    return;
                }

                // The token is passed on so a superseded search stops partway through the
                // per-candidate area-of-use checks.
                var extentFiltered = await ApplyDataExtentFilter(baseResults, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                PublishResults(searchCancellation, extentFiltered.Select(ToViewModel));
                return;
            }

            IReadOnlyList<CoordinateSystemMatch>? matches = await CoordinateSystemsCache
                .SearchMatches(searchText, FilterGeographic, FilterGeocentric, FilterProjected, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // A null match list clears the results; an empty list goes through EditDiff and
            // removes every row as well.
            if (matches is null)
            {
                PublishResults(searchCancellation, null);
                return;
            }

            // Confidence is derived from area-of-use agreement, never from query
            // ranking, so an ESRI alias ranked first does not outrank a triangulating
            // AUTHORITY code on the same geometry.
            PublishResults(searchCancellation, matches.Select(ToViewModel));
        }
        catch (OperationCanceledException)
        {
            // A newer search superseded this one.
            Logger.LogDebug("Spatial reference search superseded before it finished");
        }
        catch (ObjectDisposedException)
        {
            // The screen closed and disposed its cache between the cancel above and
            // the first use; there is nothing left to publish to.
            Logger.LogDebug("Spatial reference search abandoned because the screen closed");
        }
        finally
        {
            // Only clear busy state if no newer search has superseded this one.
            if (OwnsSearch(newCancellation))
            {
                IsSearching = false;
            }
        }
    }

    private bool OwnsSearch(CancellationTokenSource cancellation) =>
        ReferenceEquals(Volatile.Read(ref _searchCancellation), cancellation);

    /// <summary>
    /// Applies the result set for a completed search. A search superseded by a newer
    /// one must not overwrite its results — a later search to complete is not
    /// guaranteed to be the authoritative query (e.g. a cancelled-but-running search
    /// finishing after the newer one started).
    /// </summary>
    private void PublishResults(CancellationTokenSource cancellation, IEnumerable<CoordinateSystemViewModel>? results)
    {
        // This check also covers the null case, so a superseded search cannot clear the list
        // either.
        if (!OwnsSearch(cancellation))
        {
            Logger.LogDebug("Discarding results of a superseded spatial reference search");
            return;
        }

        if (results is null)
        {
            _searchResultsSource.Clear();
            return;
        }

        // EditDiff compares rows by SRID alone, so a row whose SRID is still present keeps its
        // existing view model and is not replaced.
        _searchResultsSource.EditDiff(results, (m1, m2) => m1.Srid == m2.Srid);
    }

    #endregion

    #region Data-extent area-of-use filtering
    /// <summary>
    /// Keeps the candidates whose area of use covers the data extent. At most
    /// <see cref="MaxExtentFilterCandidates"/> candidates are evaluated per search;
    /// plausible candidates beyond that cap are kept unfiltered.
    /// </summary>
    private async Task<IEnumerable<CoordinateSystem>> ApplyDataExtentFilter(IEnumerable<CoordinateSystem> results, CancellationToken cancellationToken = default)
    {
        // With the filter off or no extent, the candidates pass through unchanged.
        if (!FilterToDataExtent || _dataExtent is null || results is null)
        {
            return results;
        }

        CoordinateExtent extent = _dataExtent.Value;
        // The ranked order is kept, and the cap applies to the first candidates in that order.
        List<CoordinateSystem> ranked = results.ToList();
        List<CoordinateSystem> kept = new(ranked.Count);
        var evaluated = 0;

        foreach (var crs in ranked)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Candidates ruled out by magnitude never count against the cap, so the cap only
            // limits the area-of-use lookups.
            if (!IsUnitMagnitudePlausible(crs, extent))
            {
                continue;
            }

            // Past the cap, plausible candidates are kept without checking. With 800 plausible
            // candidates, the first 500 are checked and the other 300 all stay.
            if (evaluated >= MaxExtentFilterCandidates)
            {
                kept.Add(crs);
                continue;
            }

            evaluated++;
            if (await IsWithinAreaOfUse(crs, extent).ConfigureAwait(false))
            {
                kept.Add(crs);
            }
        }

        // This compares the total candidate count, including ones culled by magnitude, so the
        // message can be logged even when fewer than 500 lookups ran.
        if (ranked.Count > MaxExtentFilterCandidates)
        {
            Logger.LogDebug("Data-extent area-of-use check evaluated the first {Cap} of {Total} candidates; the remainder were kept unfiltered", MaxExtentFilterCandidates, ranked.Count);
        }

        return kept;
    }

    /// <summary>
    /// Whether the candidate could plausibly cover the extent, judged by coordinate
    /// magnitude alone. A grid system's area of use contains its own grid range, so
    /// absolute metre coordinates or absolute degree coordinates fall outside it — but
    /// a relative sketch or model space has fractional geographic or metric
    /// coordinates that still belong to a georeferenced system. Checking the unit
    /// class keeps those queryable while still culling absolute-coordinate candidates
    /// before any area-of-use or WKT work. The Cartesian/Ellipsoidal/Spherical
    /// distinction is deliberately not enforced: a relative geographic extent is
    /// Cartesian by necessity yet still belongs to a Geographic2D system.
    /// </summary>
    internal static bool IsUnitMagnitudePlausible(CoordinateSystem? crs, CoordinateExtent extent)
    {
        // Relative sketch/model spaces have no CRS; they can legitimately sit
        // anywhere, so the magnitude cull cannot judge them. Only
        // grid-registered projects carry a CRS here.
        if (crs is null)
        {
            return true;
        }

        // A lat/long extent rules out projected and geocentric systems, whose coordinates are in
        // linear units. Any other extent rules out geographic systems, whose coordinates are in
        // degrees.
        if (extent.WithinLatLong)
        {
            return crs is not (ProjectedCoordinateSystem or GeocentricCoordinateSystem);
        }

        return crs is not GeographicCoordinateSystem;
    }

    private async Task<bool> IsWithinAreaOfUse(CoordinateSystem? crs, CoordinateExtent extent)
    {
        if (crs is null)
        {
            return true;
        }

        CrsAreaOfUse? areaOfUse = await SpatialServices.GetAreaOfUse(crs).ConfigureAwait(false);
        // A system with no known area of use is treated as not covering the extent, so it is
        // dropped.
        if (areaOfUse is null)
        {
            return false;
        }

        if (areaOfUse.IsGlobal)
        {
            return true;
        }

        GeographicBoundingBox? wgs84 = ImportPreviewGeometryReader.TransformExtentToWgs84(
            crs, extent, Logger);
        if (wgs84 is null)
        {
            // Unit/magnitude cull already trimmed incompatible candidates; if the
            // transform still fails, fall back to an inconclusive match rather than
            // hiding a result we cannot evaluate.
            return true;
        }

        Point2D center = wgs84.Center;
        // The centre test handles an extent that lies inside the area; the overlap test keeps
        // systems whose area covers only part of the extent.
        return areaOfUse.Contains(center.X, center.Y) || AreasOverlap(areaOfUse, wgs84);
    }

    /// <summary>
    /// Whether the two areas overlap, accounting for the antimeridian. Latitude rows
    /// are contiguous in every WGS84 box, so overlap is a latitude intersection plus a
    /// longitude intersection; an antimeridian-crossing area is two longitude ranges.
    /// </summary>
    private static bool AreasOverlap(CrsAreaOfUse area, GeographicBoundingBox box)
    {
        // A box entirely north or entirely south of the area cannot overlap it.
        if (box.North < area.South || box.South > area.North)
        {
            return false;
        }

        // West <= East means the area's longitudes form one range, which needs an ordinary
        // interval intersection.
        if (area.West <= area.East)
        {
            return box.East >= area.West && box.West <= area.East;
        }

        // Otherwise the area crosses the antimeridian and covers [West, 180] plus [-180, East], so
        // touching either piece is enough. For example, West 170 and East -170 accept a box
        // spanning 175 to 178.
        return box.East >= area.West || box.West <= area.East;
    }

    private CoordinateSystemViewModel ToViewModel(CoordinateSystem r) =>
        new(r, this);

    private CoordinateSystemViewModel ToViewModel(CoordinateSystemMatch match) =>
        new(match, this);
    #endregion

    #region OK

    internal Task<CoordinateSystem?> ResolveCoordinateSystem(long srid) =>
        CoordinateSystemsCache.Lookup(srid, false);

    private bool CanSelectOk() => Selected is not null && Message is not null;

    private async Task SelectOk()
    {
        // The definition is resolved before any field of Message is written, so a failure leaves
        // the earlier selection in the message untouched.
        CoordinateSystem? system = Selected is null
            ? null
            : await Selected.GetCoordinateSystem().ConfigureAwait(false);

        // A row invariably carries an SRID now, but the coordinate-system definition
        // can still be unavailable (store corruption). Never commit success without a
        // system.
        if (Selected is not null && system is null)
        {
            Logger.LogWarning("Could not resolve a coordinate system for SRID {Srid}; reporting no selection", Selected.Srid);
            await ToastNotification.ShowWarning(StringResources.SpatialRef_CouldNotLoadCoordinateSystem).ConfigureAwait(false);
            return;
        }

        // CanSelectOk requires Message to be set before the command can run.
        Message!.SelectedSrid = Selected?.Srid;
        Message.SelectedSridName = Selected?.Text;
        Message.SelectedSystem = system;
        // The search state is saved before Hide, so whoever reads the message after the screen
        // closes sees both the selection and the last query.
        RememberSearchState();

        await Message.Hide().ConfigureAwait(false);

        // The recent list and the tracked event are only updated for a real selection and only
        // after the screen is hidden.
        if (Selected is not null)
        {
            Logger.LogInformation("User selected SRID {SelectedSrid}: {SelectedText}", Selected.Srid, Selected.Text);
            await CoordinateSystemsCache.UpdateRecent(new Data.CoordinateSystemsCache.RecentlyUsedSrid
            {
                Srid = Selected.Srid,
                Name = Selected.Text,
            }).ConfigureAwait(false);
            App.TrackEvent("SRID Selected", new Dictionary<string, string> { ["SRID"] = Selected.Srid.ToString() });
        }
    }

    private async Task Close()
    {
        if (Message is not null)
        {
            RememberSearchState();
            await Message.Hide();
        }
    }
    #endregion
}
