/*
 * Keeps per-object helper data in a Java dictionary stored in the Tag of a Google Maps marker,
 * polyline or polygon, and creates that dictionary on first access. GetOrAddGlideTarget returns
 * the MarkerTarget cached under a fixed key, or creates one bound to the marker and stores it.
 * RemoveGlideTarget takes that entry out and returns it. All three object types share one helper,
 * which reads and writes the Tag through getter and setter delegates.
 */
using System;
using Android.Gms.Maps.Model;
using Android.Runtime;
using Object = Java.Lang.Object;
using GoogleMarker = Android.Gms.Maps.Model.Marker;
using GooglePolygon = Android.Gms.Maps.Model.Polygon;
using GooglePolyline = Android.Gms.Maps.Model.Polyline;

namespace Galsanex.Droid.Map
{
    internal static class MapModelExtensions
    {
        /// <summary>
        /// Key under which a marker's MarkerTarget lives in its tag dictionary.
        /// </summary>
        private const string GlideTargetKey = "GlideTarget";
        public static MarkerTarget GetOrAddGlideTarget(this GoogleMarker marker)
        {
            JavaDictionary<string, Object> tagMap = marker.GetOrAddTagMap();
            // A value of another type under this key is not returned; it is overwritten below with
            // a new MarkerTarget.
            if (tagMap.TryGetValue(GlideTargetKey, out var glideTarget) &&
                glideTarget is MarkerTarget markerTarget)
            {
                return markerTarget;
            }

            markerTarget = new MarkerTarget(marker);
            tagMap[GlideTargetKey] = markerTarget;
            return markerTarget;
        }

        public static MarkerTarget RemoveGlideTarget(this GoogleMarker marker)
        {
            // Even a lookup creates and attaches an empty tag dictionary when the marker has none.
            JavaDictionary<string, Object> tagMap = marker.GetOrAddTagMap();
            bool removed = tagMap.ContainsKey(GlideTargetKey);
            if (!removed)
            {
                return null;
            }

            // An entry that is not a MarkerTarget is still removed, but null is returned, as when
            // there is no entry.
            if (!(tagMap[GlideTargetKey] is MarkerTarget markerTarget))
            {
                tagMap.Remove(GlideTargetKey);
                return null;
            }

            tagMap.Remove(GlideTargetKey);
            return markerTarget;
        }

        private static JavaDictionary<string, Object> GetOrAddTagMap(this GoogleMarker marker)
        {
            return GetOrAddTagMap(
                () => marker.Tag,
                v => marker.Tag = v);
        }

        private static JavaDictionary<string, Object> GetOrAddTagMap(this GooglePolyline polyline)
        {
            return GetOrAddTagMap(
                () => polyline.Tag,
                v => polyline.Tag = v);
        }

        private static JavaDictionary<string, Object> GetOrAddTagMap(this GooglePolygon polygon)
        {
            return GetOrAddTagMap(
                () => polygon.Tag,
                v => polygon.Tag = v);
        }

        /// <summary>
        /// If the current tag is null or anything other than a JavaDictionary&lt;string,
        /// Object&gt;, a new empty dictionary replaces it and the old tag value is dropped.
        /// </summary>
        private static JavaDictionary<string, Object> GetOrAddTagMap(
            Func<Object> tagGetter,
            Action<Object> tagSetter)
        {
            if (tagGetter() is JavaDictionary<string, Object> tagObject)
            {
                return tagObject;
            }

            var tagMap = new JavaDictionary<string, Object>();
            tagSetter(tagMap);
            return tagMap;
        }
    }
}
