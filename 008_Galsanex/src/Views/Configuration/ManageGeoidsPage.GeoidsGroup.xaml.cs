/*
 * Holds geoid entries as a list that also carries a title, a description and an online flag, next
 * to an empty part of the geoids management page and an empty view-cell subclass.
 */
using NLog;
using System.Collections.Generic;
using Galsanex.Data.Geoids;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Galsanex.Views.Configuration
{
    public partial class ManageGeoidsPage : ContentPage
    {
    }

    public class GeoidsGroup : List<GeoidInfo>
    {
        public GeoidsGroup() : base()
        {

        }

        public GeoidsGroup(IEnumerable<GeoidInfo> collection) : base(collection)
        {

        }

        public GeoidsGroup(int capacity) : base(capacity)
        {

        }


        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Callers set this flag; nothing here reads it or checks it against the entries.
        /// </summary>
        public bool IsOnlineGeoids { get; set; }

    }

    /// <summary>
    /// Adds no members, so it behaves as a plain ViewCell.
    /// </summary>
    public class OrangeHighlightViewCell : ViewCell

    {
    }

}
