namespace Galsanex.Views;
using System;

using Galsanex.Views.Behaviors;
using Xamarin.Forms;

/// <summary>
/// Content view whose measured size is overridden by explicit requests or clamped by minimum and
/// maximum bounds; bounds in (0, 1] are fractions of the display.
/// </summary>
public class ConstrainingLayout : ContentView, IConstrainingLayout
{
    public DisplayMetricsBehavior Metrics;

    public ConstrainingLayout()
    {
        Metrics = this.GetOrAddBehavior<DisplayMetricsBehavior>();
        // Fractional bounds depend on display size, so a display change must force a fresh
        // measure.
        Metrics.DisplayInfoChanged += WhenDisplayInfoChanges;
    }
    public double MaximumHeightRequest
    {
        get => (double)GetValue(MaximumHeightRequestProperty);
        set => SetValue(MaximumHeightRequestProperty, value);
    }
    public double MaximumWidthRequest
    {
        get => (double)GetValue(MaximumWidthRequestProperty);
        set => SetValue(MaximumWidthRequestProperty, value);
    }

    /// <summary>
    /// The default of -1 means unbounded; any change re-measures so the new bound takes effect.
    /// </summary>
    public static readonly BindableProperty MaximumHeightRequestProperty = BindableProperty
       .Create(
           nameof(MaximumHeightRequest),
           typeof(double),
           typeof(ConstrainingLayout),
           -1d,
           validateValue: default,
           propertyChanged: (b, _, __) => (b as ConstrainingLayout)?.InvalidateMeasureNonVirtual(Xamarin.Forms.Internals.InvalidationTrigger.SizeRequestChanged),
           propertyChanging: default,
           coerceValue: default,
           defaultValueCreator: default);

    public static readonly BindableProperty MaximumWidthRequestProperty = BindableProperty
       .Create(
           nameof(MaximumWidthRequest),
           typeof(double),
           typeof(ConstrainingLayout),
           -1d,
           validateValue: default,
           propertyChanged: (b, _, __) => (b as ConstrainingLayout)?.InvalidateMeasureNonVirtual(Xamarin.Forms.Internals.InvalidationTrigger.SizeRequestChanged),
           propertyChanging: default,
           coerceValue: default,
           defaultValueCreator: default);

    /// <summary>
    /// Exposes the inherited request values so the shared extension methods can read them through
    /// the interface.
    /// </summary>
    double IConstrainingLayout.HeightRequest => HeightRequest;

    double IConstrainingLayout.MinimumHeightRequest => MinimumHeightRequest;

    double IConstrainingLayout.MinimumWidthRequest => MinimumWidthRequest;

    double IConstrainingLayout.WidthRequest => WidthRequest;

    protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
    {
        // Content is measured first; its result is then overridden or clamped.
        var result = base.OnMeasure(widthConstraint, heightConstraint);

        return this.Constrain(result);
    }

    private void WhenDisplayInfoChanges(object sender, EventArgs e)
    {
        InvalidateMeasure();
    }
}

public static class ConstrainingLayoutExtensions
{
    public static SizeRequest Constrain(this IConstrainingLayout layout, SizeRequest sizeRequest)
    {
        var minimum = sizeRequest.Minimum;
        var request = sizeRequest.Request;

        // See if the width request is set
        if (layout.WidthRequest >= 0)
        {
            // An explicit width replaces both minimum and requested width, and the minimum width
            // is then skipped.
            minimum.Width = layout.WidthRequest;
            request.Width = layout.WidthRequest;
        }
        else
        {
            // Width not set, see if Minimum width is set
            var min = layout.GetMinWidth();
            if (min != null)
            {
                minimum.Width = Math.Max(min.Value, minimum.Width);
                request.Width = Math.Max(min.Value, request.Width);
            }
        }

        // Minimum height applies whether or not a width is set; an explicit height below still
        // replaces it.
        var minheight = layout.GetMinHeight();
        if (minheight != null)
        {
            minimum.Height = Math.Max(minheight.Value, minimum.Height);
            request.Height = Math.Max(minheight.Value, request.Height);
        }

        // See if the height request is set
        if (layout.HeightRequest >= 0)
        {
            // An explicit height fixes both heights, and the maximum height is then skipped.
            minimum.Height = layout.HeightRequest;
            request.Height = layout.HeightRequest;
        }
        else
        {
            // Height not set, see if Maximum height is set
            // Maximums run after minimums, so when both apply a lower maximum wins: min 300 and
            // max 200 give 200.
            var maxHeight = layout.GetMaxHeight();
            if (maxHeight != null)
            {
                minimum.Height = Math.Min(maxHeight.Value, minimum.Height);
                request.Height = Math.Min(maxHeight.Value, request.Height);
            }
        }

        // Maximum width applies whether or not a height is set.
        var max = layout.GetMaxWidth();
        if (max != null)
        {
            minimum.Width = Math.Min(max.Value, minimum.Width);
            request.Width = Math.Min(max.Value, request.Width);
        }

        // SizeRequest and Size are structs, so the edited copies must be written back.
        sizeRequest.Minimum = minimum;
        sizeRequest.Request = request;

        return sizeRequest;
    }

    public static double? GetMaxHeight(this IConstrainingLayout layout)
    {
        var maxHeightRequest = layout.MaximumHeightRequest;

        // if the request is unset, don't constrain
        if (maxHeightRequest < 0)
        {
            // Any negative value, including the -1 default, means no bound.
            return default(double?);
        }

        // Values in (0, 1] scale the display height: 0.5 on an 800-unit display gives 400. Exactly
        // 1 means full height, and 0 is an absolute zero.
        if (maxHeightRequest > 0 && maxHeightRequest <= 1)
        {
            return new Nullable<double>(
                maxHeightRequest * DisplayMetricsBehavior._displayHeight);
        }

        return new Nullable<double>(maxHeightRequest);
    }

    public static double? GetMaxWidth(this IConstrainingLayout layout)
    {
        var maxWidthRequest = layout.MaximumWidthRequest;
        // if the request is unset, don't constrain
        if (maxWidthRequest < 0)
        {
            return default(double?);
        }

        // Same rule as height, scaled by display width.
        if (maxWidthRequest > 0 && maxWidthRequest <= 1)
        {
            return new Nullable<double>(
                maxWidthRequest * DisplayMetricsBehavior._displayWidth);
        }

        return new Nullable<double>(maxWidthRequest);
    }

    public static double? GetMinHeight(this IConstrainingLayout layout)
    {
        var minHeightRequest = layout.MinimumHeightRequest;
        // if the request is unset, don't constrain
        if (minHeightRequest < 0)
        {
            return default(double?);
        }

        if (minHeightRequest > 0 && minHeightRequest <= 1)
        {
            return new Nullable<double>(
                minHeightRequest * DisplayMetricsBehavior._displayHeight);
        }

        return new Nullable<double>(minHeightRequest);
    }

    public static double? GetMinWidth(this IConstrainingLayout layout)
    {
        var minWidthRequest = layout.MinimumWidthRequest;
        // if the request is unset, don't constrain
        if (minWidthRequest < 0)
        {
            return default(double?);
        }

        if (minWidthRequest > 0 && minWidthRequest <= 1)
        {
            return new Nullable<double>(
                minWidthRequest * DisplayMetricsBehavior._displayWidth);
        }

        return new Nullable<double>(minWidthRequest);
    }
}
