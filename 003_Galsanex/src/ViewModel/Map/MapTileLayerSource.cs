/*
 * Holds a fixed catalogue of shared map tile layer instances, each a URL template with {x}, {y}
 * and {z} slots plus display text, a dark-background flag, a source tag and an optional maximum
 * zoom. The keyed Stadia and Google templates start with the {key} placeholder built in, and
 * assigning StadiaMapsKey or GoogleMapsKey rewrites the Url of those shared instances in place by
 * swapping the previous key for the new one. Defaults lazily builds and caches the list of layers
 * to offer, choosing a longer list when either of two flags is set, and changing AllowAllLayers
 * drops that cache. For each tile, GetUri fills the slots of a template to produce the request
 * address.
 */
using System;
using System.Net.Http;
using System.Xml.Serialization;
using Microsoft.Identity.Client;
using NetTopologySuite.Geometries;
using Sentry;
using SkiaSharp;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Map
{
	public record MapTileLayerSource
	{
		private static bool _allowAllLayers;
		/// <summary>
		/// Cache behind Defaults; null means the list is rebuilt on the next read.
		/// </summary>
		private static MapTileLayerSource[] _defaults;
		/// <summary>
		/// Static fields initialize in text order, so these run before the layer properties below.
		/// The layer URLs therefore embed "{key}", which gives the first key assignment a string to
		/// replace.
		/// </summary>
		private static string _googleMapsKey = ApiKeyPlaceholder;
		private static string _stadiaMapsKey = ApiKeyPlaceholder;
		public const string ApiKeyPlaceholder = "{key}";
		public const string SessionTokenPlaceholder = "{sessiontoken}";

		/// <summary>
		/// Interpolating StadiaMapsKey during type initialization reads "{key}", so the URL ends in
		/// api_key={key} until a key is assigned. The doubled braces keep {z}, {x} and {y} as
		/// literal slots for GetUri.
		/// </summary>
		public static MapTileLayerSource StadiaSmooth { get; } = new()
		{
			Description = StringResources.MapLayer_StadiaSmoothAttribution,
			DisplayName = StringResources.MapLayer_StadiaSmoothName,
			Url = $"https://tiles.stadiamaps.com/tiles/alidade_smooth/{{z}}/{{x}}/{{y}}@2x.png?api_key={StadiaMapsKey}",
			IsDarkBackground = false,
			Source = MapTileSource.StadiaSmooth,
			MaxZoom = 21
		};

		public static MapTileLayerSource StadiaDark { get; } = new()
		{
			Description = StringResources.MapLayer_StadiaDarkAttribution,
			DisplayName = StringResources.MapLayer_StadiaDarkName,
			Url = $"https://tiles.stadiamaps.com/tiles/alidade_smooth_dark/{{z}}/{{x}}/{{y}}.png?api_key={StadiaMapsKey}",
			IsDarkBackground = true,
			Source = MapTileSource.StadiaDark,
			MaxZoom = 21
		};

		public static MapTileLayerSource StadiaSatellite { get; } = new()
		{
			Description = StringResources.MapLayer_StadiaSatelliteAttribution,
			DisplayName = StringResources.MapLayer_StadiaSatelliteName,
			Url = $"https://tiles.stadiamaps.com/tiles/alidade_satellite/{{z}}/{{x}}/{{y}}@2x.jpg?api_key={StadiaMapsKey}",
			IsDarkBackground = true,
			Source = MapTileSource.StadiaSatellite,
			MaxZoom = 21
		};

		public static MapTileLayerSource StadiaStreet { get; } = new()
		{
			Description = StringResources.MapLayer_StadiaStreetAttribution,
			DisplayName = StringResources.MapLayer_StadiaStreetName,
			Url = $"https://tiles.stadiamaps.com/tiles/outdoors/{{z}}/{{x}}/{{y}}@2x.png?api_key={StadiaMapsKey}",
			IsDarkBackground = false,
			Source = MapTileSource.StadiaStreet,
			MaxZoom = 21
		};

		public static MapTileLayerSource StadiaToner { get; } = new()
		{
			Description = StringResources.MapLayer_StadiaTonerAttribution,
			DisplayName = StringResources.MapLayer_StadiaTonerName,
			Url = $"https://tiles.stadiamaps.com/tiles/stamen_toner_lite/{{z}}/{{x}}/{{y}}@2x.png?api_key={StadiaMapsKey}",
			IsDarkBackground = false,
			Source = MapTileSource.StadiaToner,
			MaxZoom = 21
		};

		public static MapTileLayerSource EsriWorldImagery { get; } = new()
		{
			DisplayName = StringResources.MapLayer_EsriWorldImageryName,
			Url = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}",
			Description = "UNLICESNED",
			Source = MapTileSource.Esri,
			IsDarkBackground = true,
			MaxZoom = 22
		};

		/// <summary>
		/// The three Google layers that carry no key and no MaxZoom are in neither list built by
		/// GetDefaultTileLayers.
		/// </summary>
		public static MapTileLayerSource GoogleHybridUnlicensed { get; } = new()
		{
			Description = "© Google",
			DisplayName = StringResources.MapLayer_GoogleHybridUnlicensedName,
			Url = "http://mt1.google.com/vt/lyrs=y&x={x}&y={y}&z={z}",
			IsDarkBackground = true,
			Source = MapTileSource.GoogleHybrid
		};

		public static MapTileLayerSource GoogleRoadUnlicensed { get; } = new()
		{
			Description = "© Google",
			DisplayName = StringResources.MapLayer_GoogleRoadUnlicensedName,
			Url = "http://mt3.google.com/vt/lyrs=m&x={x}&y={y}&z={z}",
			IsDarkBackground = false,
			Source = MapTileSource.GoogleRoad
		};

		public static MapTileLayerSource GoogleSatUnlicensed { get; } = new()
		{
			Description = "© Google",
			DisplayName = StringResources.MapLayer_GoogleSatUnlicensedName,
			Url = "http://mt0.google.com/vt/lyrs=s&x={x}&y={y}&z={z}",
			IsDarkBackground = true,
			Source = MapTileSource.GoogleSatellite
		};

		/// <summary>
		/// The year is read once, when the type initializes. GetUri does not replace
		/// {sessiontoken}, so it stays in the URI it returns.
		/// </summary>
		public static MapTileLayerSource GoogleSatellite { get; } = new()
		{
			Description = string.Format(StringResources.MapLayer_GoogleDynamicAttributionFormat, DateTime.Now.Year),
			DisplayName = StringResources.MapLayer_GoogleSatelliteName,
			Url = $"https://tile.googleapis.com/v1/2dtiles/{{z}}/{{x}}/{{y}}?session={SessionTokenPlaceholder}&key={GoogleMapsKey}",
			IsDarkBackground = true,
			Source = MapTileSource.GoogleSatellite,
			MaxZoom = 22
		};

		public static MapTileLayerSource GoogleSatRoad { get; } = new()
		{
			Description = string.Format(StringResources.MapLayer_GoogleDynamicAttributionFormat, DateTime.Now.Year),
			DisplayName = StringResources.MapLayer_GoogleHybridName,
			Url = $"https://tile.googleapis.com/v1/2dtiles/{{z}}/{{x}}/{{y}}?session={SessionTokenPlaceholder}&key={GoogleMapsKey}",
			IsDarkBackground = true,
			Source = MapTileSource.GoogleHybrid,
			MaxZoom = 22
		};

		public static MapTileLayerSource GoogleRoadMap { get; } = new()
		{
			Description = string.Format(StringResources.MapLayer_GoogleDynamicAttributionFormat, DateTime.Now.Year),
			DisplayName = StringResources.MapLayer_GoogleRoadmapName,
			Url = $"https://tile.googleapis.com/v1/2dtiles/{{z}}/{{x}}/{{y}}?session={SessionTokenPlaceholder}&key={GoogleMapsKey}",
			IsDarkBackground = false,
			Source = MapTileSource.GoogleRoad
		};

		public static MapTileLayerSource GoogleTerrain { get; } = new()
		{
			Description = string.Format(StringResources.MapLayer_GoogleDynamicAttributionFormat, DateTime.Now.Year),
			DisplayName = StringResources.MapLayer_GoogleTerrainName,
			Url = $"https://tile.googleapis.com/v1/2dtiles/{{z}}/{{x}}/{{y}}?session={SessionTokenPlaceholder}&key={GoogleMapsKey}",
			IsDarkBackground = false,
			Source = MapTileSource.GoogleTerrain
		};

		public static MapTileLayerSource OpenStreetMap { get; } = new()
		{
			Description = StringResources.MapLayer_OpenStreetMapAttribution,
			DisplayName = StringResources.MapLayer_OpenStreetMapName,
			Url = "https://tile.openstreetmap.org/{z}/{x}/{y}.png",
			Source = MapTileSource.OpenStreetMap
		};

		/// <summary>
		/// {s} is not one of the slots GetUri fills, so it appears in the produced URI as written.
		/// </summary>
		public static MapTileLayerSource OpenTopoMap { get; } = new()
		{
			Description = StringResources.MapLayer_OpenTopoMapAttribution,
			DisplayName = StringResources.MapLayer_OpenTopoMapName,
			Url = "https://{s}.tile.opentopomap.org/{z}/{x}/{y}.png",
			Source = MapTileSource.OpenTopoMap
		};

		public static MapTileLayerSource USGSNationalMap { get; } = new()
		{
			DisplayName = StringResources.MapLayer_UsgsNationalMapName,
			Url = "https://basemap.nationalmap.gov/arcgis/rest/services/USGSImageryOnly/MapServer/tile/{z}/{y}/{x}",
			Source = MapTileSource.USGS,
			IsDarkBackground = true,
			MaxZoom = 19
		};

		public static string StadiaMapsKey
		{
			get => _stadiaMapsKey;
			set
			{
				// The text searched for is the placeholder on the first assignment, then whatever
				// key was set last. For example, setting "abc" turns api_key={key} into
				// api_key=abc, and a later "def" turns it into api_key=def.
				var oldKey = _stadiaMapsKey ?? ApiKeyPlaceholder;
				_stadiaMapsKey = value;
				// These are shared static instances, so every holder of them, including a cached
				// Defaults array, sees the new URL. Only the five Stadia layers are touched.
				StadiaDark.Url = StadiaDark.Url.Replace(oldKey, value);
				StadiaSatellite.Url = StadiaSatellite.Url.Replace(oldKey, value);
				StadiaSmooth.Url = StadiaSmooth.Url.Replace(oldKey, value);
				StadiaStreet.Url = StadiaStreet.Url.Replace(oldKey, value);
				StadiaToner.Url = StadiaToner.Url.Replace(oldKey, value);
			}
		}

		public static string GoogleMapsKey
		{
			get => _googleMapsKey;
			set
			{
				// Same swap as the Stadia key, applied to the four Google layers whose URLs
				// contain the key.
				var oldKey = _googleMapsKey ?? ApiKeyPlaceholder;
				_googleMapsKey = value;
				GoogleSatellite.Url = GoogleSatellite.Url.Replace(oldKey, value);
				GoogleRoadMap.Url = GoogleRoadMap.Url.Replace(oldKey, value);
				GoogleTerrain.Url = GoogleTerrain.Url.Replace(oldKey, value);
				GoogleSatRoad.Url = GoogleSatRoad.Url.Replace(oldKey, value);
			}
		}

		public static bool AllowAllLayers
		{
			get => _allowAllLayers;
			set
			{
				// Assigning the current value again leaves the cached list in place. Only a real
				// change forces a rebuild that picks the other list.
				if (_allowAllLayers != value)
				{
					_allowAllLayers = value;
					_defaults = null;
				}
			}
		}

		public static MapTileLayerSource[] Defaults
		{
			// AllowAdvancedFormFeatures is read only when the list is built. Changing it later has
			// no effect on a cached array until AllowAllLayers changes or null is assigned here.
			get => _defaults ??= GetDefaultTileLayers();
			// An assigned array replaces the cache as given. Assigning null forces a rebuild on
			// the next read, and a later change of AllowAllLayers discards an assigned array.
			set => _defaults = value;
		}

		public string Description { get; set; }
		public string DisplayName { get; set; }
		public bool IsDarkBackground { get; set; }
		/// <summary>
		/// Null leaves the maximum zoom unspecified by this type; only some layers set it.
		/// </summary>
		public int? MaxZoom { get; set; }
		public MapTileSource? Source { get; set; }
		public string Url { get; set; }

		public Uri GetUri(int x, int y, int zoomLevel)
		{
			Uri uri = null;
			if (Url != null)
			{
				var uriStr = Url
							.Replace("{x}", x.ToString())
							.Replace("{y}", y.ToString())
							.Replace("{z}", zoomLevel.ToString());
				// RelativeOrAbsolute accepts a string without a scheme, and a malformed string
				// makes the Uri constructor throw.
				uri = new Uri(uriStr, UriKind.RelativeOrAbsolute);
			}

			return uri;
		}

		public override string ToString()
		{
			// Falls back from the display name to the source enum name, then to the raw template.
			return DisplayName ?? Source?.ToString() ?? Url;
		}

		private static MapTileLayerSource[] GetDefaultTileLayers()
		{
			// With either flag set, all 13 layers are offered: five Stadia, four keyed Google,
			// OpenStreetMap, OpenTopoMap, Esri and USGS. Otherwise only the nine Stadia and keyed
			// Google layers are offered.
			return TemplateDesignerViewModel.AllowAdvancedFormFeatures || AllowAllLayers
						? new[]
						{
							StadiaSmooth,
							StadiaDark,
							StadiaSatellite,
							StadiaStreet,
							StadiaToner,
							GoogleSatellite,
							GoogleSatRoad,
							GoogleRoadMap,
							GoogleTerrain,
							OpenStreetMap,
							OpenTopoMap,
							EsriWorldImagery,
							USGSNationalMap,
						}
						: new[]
						{
							StadiaSmooth,
							StadiaDark,
							StadiaSatellite,
							StadiaStreet,
							StadiaToner,
							GoogleSatellite,
							GoogleSatRoad,
							GoogleRoadMap,
							GoogleTerrain,
						};
		}
	}
}
