/*
 * Turns SubscriptionFeatures and DowngradeFeatures flag values into display names. Each collection
 * method walks its enum's members in Enum.GetValues order and keeps those that HasFlag reports as
 * set. It maps them to names, drops members mapped to null, and then drops the first remaining
 * name unless it is the only one. The string form for SubscriptionFeatures joins the result with
 * commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    public static class SubscriptionFeaturesExtensions
    {
        public static string ToFriendlyString(this SubscriptionFeatures subscriptionFeatures)
        {
            IEnumerable<string> strings = subscriptionFeatures.ToFriendlyStringCollection();

            // For example, the names RAW and mFreq become "RAW, mFreq"; an empty collection gives
            // an empty string.
            return string.Join(", ", strings);
        }
        
        public static IEnumerable<string> ToFriendlyStringCollection(this SubscriptionFeatures subscriptionFeatures)
        {
            // The query is deferred: Count() runs it once, and each enumeration by the caller runs
            // it again.
            var strings =  Enum.GetValues(typeof(SubscriptionFeatures))
                .Cast<SubscriptionFeatures>()
                .Where(x => subscriptionFeatures.HasFlag(x))
                .Select(GetFriendlyName)
                .Where(x => x != null);
            
            //If there are no features to list(no activation and only additional complimentary features subscribed), 
            //this code then lists the additional features as the active features that the user is subscribed to.
            if (strings.Count() == 1)
            {
                // A single name is kept as it is, so a lone "None" still shows.
                return strings;
            }
            else
            {
                // With several names, the first in enum order is removed: matches None, RAW and
                // mFreq give RAW and mFreq. With zero names, Skip(1) returns an empty sequence.
                return strings.Skip(1);
            }
        }

        private static string GetFriendlyName(SubscriptionFeatures subscriptionFeature)
        {
            // Only flags that are set reach this switch, so a new enum member without a case
            // throws only when it is set in the value being formatted.
            switch (subscriptionFeature)
            {
                case SubscriptionFeatures.None:
                    return "None";
                case SubscriptionFeatures.TwentyHertz:
                    return "20 Hz";
                case SubscriptionFeatures.EDif:
                    return "eDif";
                // These members map to null and are filtered out of the display.
                case SubscriptionFeatures.RtkRoverBaseRawOut:
                case SubscriptionFeatures.RtkBaseRawOut:
                    return null;
                case SubscriptionFeatures.RawOut:
                    return "RAW";
                case SubscriptionFeatures.MultiFrequency:
                    return "mFreq";
                case SubscriptionFeatures.MultiConstellation:
                    return "mGNSS";
                case SubscriptionFeatures.Heading:
                    return "Heading";
                case SubscriptionFeatures.AtlasLBandTracking:
                    return "Atlas L-Band tracking";
                case SubscriptionFeatures.AtlasH10:
                    return "Atlas H10";
                case SubscriptionFeatures.AtlasH30:
                    return "Atlas H30";
                case SubscriptionFeatures.AtlasBasic:
                    return "Atlas Basic";
                case SubscriptionFeatures.AtlasOffshore:
                    return "Atlas Offshore";
                case SubscriptionFeatures.FiftyHertz:
                    return "50 Hz";
                case SubscriptionFeatures.TenHertz:
                    return "10 Hz";
                case SubscriptionFeatures.ExpirableSubscriptions:
                case SubscriptionFeatures.ActivableSubscriptions:
	                return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(subscriptionFeature), subscriptionFeature, null);
            }
        }

        public static IEnumerable<string> ToFriendlyStringCollection(this DowngradeFeatures downgradeFeatures)
        {
	        // Select(ToFriendlyString) binds to the DowngradeFeatures overload below, because the
	        // sequence holds DowngradeFeatures values.
	        var strings =  Enum.GetValues(typeof(DowngradeFeatures))
		        .Cast<DowngradeFeatures>()
		        .Where(x => downgradeFeatures.HasFlag(x))
		        .Select(ToFriendlyString)
		        .Where(x => x != null);
            
	        //If there are no features to list(no activation and only additional complimentary features subscribed), 
	        //this code then lists the additional features as the active features that the user is subscribed to.
	        if (strings.Count() == 1)
	        {
		        return strings;
	        }
	        else
	        {
		        // Same first-name rule as the subscription version: a lone name stays, otherwise
		        // the first is skipped.
		        return strings.Skip(1);
	        }
        }
        
        public static string ToFriendlyString(this DowngradeFeatures downgradeFeature)
        {
	        // Every DowngradeFeatures member needs a case here; a set value without one throws
	        // ArgumentOutOfRangeException.
	        switch (downgradeFeature)
	        {
		        case DowngradeFeatures.None:
			        return "None";
		        case DowngradeFeatures.OneHertz:
			        return "1 Hz";
		        case DowngradeFeatures.FiveHertz:
			        return "5 Hz";
		        case DowngradeFeatures.ZeroHertz:
			        return "0 Hz";
		        case DowngradeFeatures.ChinaGeofence:
			        return "China Geo Fence";
		        case DowngradeFeatures.BeidouOnly:
			        return "Beidou Only";
		        case DowngradeFeatures.LowPerformance:
			        return "Low Performance";
		        default:
			        throw new ArgumentOutOfRangeException(nameof(downgradeFeature), downgradeFeature, null);
	        }
        }
    }
}
