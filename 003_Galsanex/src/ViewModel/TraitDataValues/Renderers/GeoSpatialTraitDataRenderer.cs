/*
 * Base for renderers that show one geospatial value at an index, giving its map geometry, a cached
 * screen geometry and a key. Subclasses supply Geometry, and the base wraps it in a
 * ScreenGeometryViewModel colored and styled from the record. OnLoad subscribes to app settings
 * changes when live, and Dispose removes that subscription. Changes to settings or trait data
 * raise property notifications so bound views read fresh values.
 */
using DorneBex.DataSync.IO; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;

using Microsoft.Extensions.Logging;

using System;
using System.Threading.Tasks;

using Galsanex.Model;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public abstract class GeoSpatialTraitDataRenderer : TraitDataItemRenderer<GeoSpatialTraitData, GeospatialValue>,
   IGeospatialGeometryRenderer
{
   private IGeometryMeasurements? _geometryMeasurements;
   private IAppSettings? _appSettings;
   private ScreenGeometryViewModel? _screenGeometry;

   private bool _subscribedToSettings;

   protected GeoSpatialTraitDataRenderer(RecordData<GeoSpatialTraitData> recordData, IProjectStorage storage, ILogger logger, int index)
      : base(recordData, storage, logger, index)
   { }

   /// <summary>
   /// Chooses the renderer by the geometry kind of the data: the point, line or polygon renderer
   /// for a single shape, and the list renderer for a multi-geometry or a kind that cannot be
   /// told. Without a logger the storage logger is used.
   /// </summary>
   public static TraitDataRenderer Create(RecordData<GeoSpatialTraitData> recordData, IProjectStorage storage, ILogger? logger = null)
   {
      logger ??= storage.Logger;
      return recordData.TraitData.GetGeospatialType() switch
      {
         Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.Point => new GeoPointTraitDataRenderer(recordData, storage, logger),
         Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.Line => new GeoLineTraitDataRenderer(recordData, storage, logger),
         Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.Polygon => new GeoPolygonTraitDataRenderer(recordData, storage, logger),
         _ => new GeoSpatialListRenderer(recordData, storage, logger)
      };
   }

   public abstract IGeometry? Geometry { get; }

   /// <summary>
   /// Both services are resolved from the container on first use and kept for later reads.
   /// </summary>
   public IGeometryMeasurements GeometryMeasurements => _geometryMeasurements ?? (_geometryMeasurements = App.Ioc.Get<IGeometryMeasurements>());
   public IAppSettings AppSettings => _appSettings ?? (_appSettings = App.Ioc.Get<IAppSettings>());

   /// <summary>
   /// True when the value has either GeoJSON or metadata JSON, even if the other is missing.
   /// </summary>
   public bool HasGeometry => TraitData?.GeoValue?.GeoJson is not null || TraitData?.GeoValue?.MetaDataJson is not null;

   /// <summary>
   /// Appends the index to the trait data id, so id "abc" at index 2 gives "abc2" and siblings from
   /// one list get different keys.
   /// </summary>
   public string GetKey() => TraitData.Id + Index.ToString();

   protected override void OnTraitDataUpdated(object? sender, EventArgs e)
   {
      // Clearing the cache makes the next ScreenGeometry read rebuild it from the updated value.
      _screenGeometry = null;
      OnPropertyChanged(nameof(ScreenGeometry));
      OnPropertyChanged(nameof(Geometry));
      base.OnTraitDataUpdated(sender, e);
   }

   protected sealed override Task OnLoad()
   {
      // The flag stops repeated loads from adding the handler twice; renderers that are not live
      // never subscribe.
      if (!_subscribedToSettings && IsLive)
      {
         AppSettings.SettingsChanged += OnSettingsChanged;
         _subscribedToSettings = true;
      }
      return Task.CompletedTask;
   }

   protected override void Dispose(bool disposing)
   {
      // Unsubscribes only when OnLoad subscribed, and clears the flag so a second dispose does
      // nothing here.
      if (_subscribedToSettings)
      {
         AppSettings.SettingsChanged -= OnSettingsChanged;
         _subscribedToSettings = false;
      }
      base.Dispose(disposing);
   }

   private void OnSettingsChanged(object? sender, EventArgs e)
   {
      // needs to refresh the geometry values
      OnPropertyChanged(nameof(DisplayValue));
      OnPropertyChanged(nameof(TraitName));
   }

   public ScreenGeometryViewModel? ScreenGeometry => _screenGeometry ?? (_screenGeometry = CreateScreenGeometry());

   protected virtual ScreenGeometryViewModel? CreateScreenGeometry()
   {
      // Color falls back from the record's color to its record type's color to the trait icon
      // color; a missing stroke style uses the default.
      return new ScreenGeometryViewModel(App.Ioc.Get<IGeoLocator>(), App.Ioc.Get<IAppSettings>(), Geometry, Logger)
      {
         Color = Record?.Color ?? RecordTypeTrait?.RecordType?.Color ?? TraitIconColor,
         Icon = Record?.GetIcon() ?? TraitIcon,
         LineStyle = Record?.Style?.StrokeStyle ?? default,
      };
   }

   /// <summary>
   /// Forwards the ITraitDataRenderer logger to the inherited Logger.
   /// </summary>
   ILogger ITraitDataRenderer.Logger => Logger;

}
