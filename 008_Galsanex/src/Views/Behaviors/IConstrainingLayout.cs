namespace Galsanex.Views.Behaviors
{
    /// <summary>
    /// The size requests and bounds that ConstrainingLayoutExtensions reads to constrain a
    /// measured size.
    /// </summary>
    public interface IConstrainingLayout
    {
        double WidthRequest { get; }

        double HeightRequest { get; }

        double MinimumWidthRequest { get; }

        double MinimumHeightRequest { get; }

        double MaximumWidthRequest { get; }

        double MaximumHeightRequest { get; }
    }
}
