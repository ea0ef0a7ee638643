/*
 * Colors a NavigationPage's bar from the tint its current page carries through ActionBar, with bar
 * text set to a contrasting color. The handler for a page's own PropertyChanged follows
 * CurrentPage: the PropertyChanging hook removes it from the outgoing page, and the
 * PropertyChanged hook adds it to the incoming page and recolors the bar. A later tint change on a
 * page that became current this way then recolors the bar too.
 */
using Galsanex.Views.Controls;
using Galsanex.Views.Converters;
using Xamarin.CommunityToolkit.Behaviors;
using Xamarin.Forms;

namespace Galsanex.Views.Behaviors;

public class NavigationBarTintBehavior : BindableBehavior<NavigationPage>
{
    protected override void OnAttachedTo(NavigationPage bindable)
    {
        base.OnAttachedTo(bindable);
        bindable.PropertyChanged += WhenNavigationPagePropertyChanged;
        bindable.PropertyChanging += WhenNavigationPagePropertyChanging;
        UpdateBarColor();
    }

    protected override void OnDetachingFrom(NavigationPage bindable)
    {
        bindable.PropertyChanged -= WhenNavigationPagePropertyChanged;
        bindable.PropertyChanging -= WhenNavigationPagePropertyChanging;
        // Drops the subscription on the page that is current at detach, so that page no longer
        // calls into this behavior.
        if ( AssociatedObject.CurrentPage is not null )
            AssociatedObject.CurrentPage.PropertyChanged -= WhenCurrentPagePropertyChanged;
        base.OnDetachingFrom(bindable);
    }

    private void UpdateBarColor()
    {
        // With no current page there is no tint to read, and the bar keeps its colors.
        if ( AssociatedObject?.CurrentPage is null )
            return;

        var color = ActionBar.GetTint(AssociatedObject.CurrentPage);
        // The text color is derived from the tint, so both bar colors change together.
        var textColor = ContrastColorConverter.GetContrastColor(color, ContrastColor.Text);
        AssociatedObject.BarBackgroundColor = color;
        AssociatedObject.BarTextColor = textColor;
    }

    private void WhenCurrentPagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if ( e.PropertyName == ActionBar.TintProperty.PropertyName )
            UpdateBarColor();
    }

    private void WhenNavigationPagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if ( sender is not NavigationPage )
            return;

        if ( e.PropertyName == NavigationPage.CurrentPageProperty.PropertyName )
        {
            if ( AssociatedObject.CurrentPage is not null )
                AssociatedObject.CurrentPage.PropertyChanged += WhenCurrentPagePropertyChanged;

            UpdateBarColor();
        }
    }

    /// <summary>
    /// This runs before CurrentPage switches, while AssociatedObject.CurrentPage is still the
    /// outgoing page, which is why the unsubscription happens here and not in the changed handler.
    /// </summary>
    private void WhenNavigationPagePropertyChanging(object? sender, PropertyChangingEventArgs e)
    {
        if ( sender is not NavigationPage )
            return;

        if ( e.PropertyName == NavigationPage.CurrentPageProperty.PropertyName &&
             AssociatedObject.CurrentPage is not null )
            AssociatedObject.CurrentPage.PropertyChanged -= WhenCurrentPagePropertyChanged;
    }
}
