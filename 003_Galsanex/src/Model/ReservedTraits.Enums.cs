using System;

namespace Galsanex.Model
{
    public static partial class ReservedTraits
    {
        /// <summary>
        /// Gets the reserved traits available in the system for IxriVan Reproduction
        /// </summary>
        internal static IxriVanTraits IxriVan
        {
            get
            {
                IxriVanTraits value = default;
                // A cached instance is reused only while it is still alive and its AnimalName has
                // no owner; once OwnedById is set, a fresh template is built so the owned one is
                // never handed out again.
                if (_ixriVan?.TryGetTarget(out value) == true)
                {
                    if (string.IsNullOrEmpty(value.AnimalName.OwnedById))
                        return value;
                }

                // The IxriVanTraits constructor also assigns itself through the private setter, so
                // this reference is replaced once more with the same instance.
                value = new IxriVanTraits();
                _ixriVan = new WeakReference<IxriVanTraits>(value);

                return value;
            }
            private set => _ixriVan = new WeakReference<IxriVanTraits>(value);
        }

        /// <summary>
        /// Gets the GIS Trait and Form templates for creation of GeoSpatial records.
        /// </summary>
        internal static DefaultGisTraits GisTemplate
        {
            get
            {
                // Same rule as IxriVan: a template whose FeatureName has been given an owner is
                // dropped and rebuilt on the next read.
                if (_gisTemplate != null && !string.IsNullOrEmpty(_gisTemplate.FeatureName.OwnedById))
                    _gisTemplate = null;

                return _gisTemplate ??= new DefaultGisTraits();
            }
            set => _gisTemplate = value;
        }
    }
}
