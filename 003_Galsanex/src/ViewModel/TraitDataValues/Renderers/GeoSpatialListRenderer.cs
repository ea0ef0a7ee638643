/*
 * Renders a geospatial trait that holds several values as one list. It builds a child renderer for
 * each value and picks point, line or polygon from that value's geometry type. The display text is
 * the count of values. Geometry and the map's screen geometry come from the child only when there
 * is exactly one. The screen geometry is built on first read and then kept.
 */
using DorneBex.DataSync.IO; using Galsanex.Services;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using GARRINIX.Devices;
using GARRINIX.Geometry; using Galsanex.Data;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;

using Galsanex.Model;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class GeoSpatialListRenderer : TraitDataArrayRenderer<GeoSpatialTraitData, GeospatialValue>, IGeospatialGeometryRenderer
{
   private ScreenGeometryViewModel? _screenGeometry;

   public GeoSpatialListRenderer(RecordData<GeoSpatialTraitData> recordData, IProjectStorage storage, ILogger logger)
      : base(recordData, storage, logger)
   {
      // Null or empty values leave Renderers null, which Geometry and CreateScreenGeometry treat
      // as having no geometry.
      if (Values?.Length > 0)
      {
         // Each child gets its position so it reads its own value from the shared record data; for
         // three values the children get indexes 0, 1 and 2.
         Renderers = Values.Select((value, i) => CreateRenderer(RecordData, i, value, Storage, Logger)).ToList();
      }
   }

   private GeoSpatialTraitDataRenderer CreateRenderer(
      RecordData<GeoSpatialTraitData> recordData,
      int index,
      GeospatialValue value,
      IProjectStorage storage,
      ILogger logger)
   {
      var geoType = value.GetGeospatialType();
      // Point and Default share the point renderer; any other type throws, so one unknown
      // value fails the whole list's construction.
      switch (geoType)
      {
         case GeoSpatialValueTypes.Point:
         case GeoSpatialValueTypes.Default:
            return new GeoPointTraitDataRenderer(recordData, storage, logger, index);
         case GeoSpatialValueTypes.Line:
            return new GeoLineTraitDataRenderer(recordData, storage, logger, index);
         case GeoSpatialValueTypes.Polygon:
            return new GeoPolygonTraitDataRenderer(recordData, storage, logger, index);
      }
      throw new ArgumentOutOfRangeException();
   }

   public IReadOnlyList<GeoSpatialTraitDataRenderer>? Renderers { get; }

   public override string DisplayValue
   {
      get
      {
         if (!(Values?.Length > 0))
         {
            return base.DisplayValue;
         }
         // For three values this reads "3 geometries"; with no values the base text is used
         // instead.
         return $"{Values.Length} geometries";
      }
   }

   public override object? GetRawValue()
   {
      // Returns the whole values array rather than any single value.
      return RecordData.TraitData.Values;
   }

   protected override string GetDisplayValue(GeospatialValue value, int index)
   {
      throw new NotImplementedException();
   }

   public IGeometry? Geometry
   {
      get
      {
         // Only a list with one shape exposes a geometry; with more shapes an error is logged and
         // null is returned.
         if (Renderers?.Count == 1)
         {
            return Renderers.First().Geometry;
         }
         else if (Renderers?.Count > 1)
         {
            Logger.LogError("Cannot render multi geometry");
         }
         return null;
      }
   }

   public ScreenGeometryViewModel? ScreenGeometry => _screenGeometry ?? (_screenGeometry = CreateScreenGeometry());

   public bool HasGeometry => TraitData.ValuesCount > 0;

   public string GetKey() => TraitData.Id;

   protected virtual ScreenGeometryViewModel? CreateScreenGeometry()
   {
      if (Renderers == null || Renderers.Count == 0)
      {
         return null;
      }
      if (Renderers.Count > 1)
      {
         throw new NotImplementedException("TODO: Handle multi-geometry!");
      }

      // Color prefers the record's type color, then the trait's record type color, then the trait
      // icon color.
      return new ScreenGeometryViewModel(App.Ioc.Get<IGeoLocator>(), App.Ioc.Get<IAppSettings>(), Renderers.First().Geometry, Logger)
      {
         Color = Record?.RecordType.Color ?? RecordTypeTrait?.RecordType.Color ?? TraitIconColor,
      };
   }

   ILogger ITraitDataRenderer.Logger => Logger;
}
