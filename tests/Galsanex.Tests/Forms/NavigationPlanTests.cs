/*
 * Checks NavigationPlan.Create, which takes the current address, a request and the page stack
 * (root first) and works out the destination URI, the pages to pop (top first) and the page it
 * lands on. Relative requests are joined to the current address, ".." goes up one level, and
 * absolute "//" requests are compared segment by segment with the current address. DestinationPage
 * is null when the plan still has to push a page or leaves the stack. It also checks how
 * GalsanexRoute turns route strings into URIs.
 */
using System;
using Galsanex;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Forms;

/// <summary>How the navigator turns a move between addresses into pages to pop and a landing page.</summary>
public sealed class NavigationPlanTests
{
    /// <summary>
    /// The pages are shared by every test and only compared by reference, never shown.
    /// </summary>
    private static readonly Page Root = new ContentPage(), A = new ContentPage(), B = new ContentPage();

    [Fact]
    public void RelativeRequest_IsJoinedToTheCurrentAddress_WithoutPopping()
    {
        // The plan only pushes here, so nothing is popped and no page on the stack is the
        // destination.
        var plan = NavigationPlan.Create("galsanex://home/a", "b", new[] { Root, A });

        Assert.Equal(new Uri("galsanex://home/a/b"), plan.Destination);
        Assert.Empty(plan.Popping);
        Assert.Null(plan.DestinationPage);
    }

    [Fact]
    public void BackRequest_PopsTheTopPage_AndLandsOnTheOneBelow()
    {
        // The ".." request removes the last segment, so b is popped and a becomes the top.
        var plan = NavigationPlan.Create("galsanex://home/a/b", "..", new[] { Root, A, B });

        Assert.Equal(new Uri("galsanex://home/a"), plan.Destination);
        Assert.Equal(new[] { B }, plan.Popping);
        Assert.Same(A, plan.DestinationPage);
    }

    [Fact]
    public void AbsoluteRequestForTheRoot_PopsEveryPushedPage_TopFirst()
    {
        // An absolute request for the root address pops everything above the root, top page first.
        var plan = NavigationPlan.Create("galsanex://home/a/b", "//home", new[] { Root, A, B });

        Assert.Equal(new[] { B, A }, plan.Popping);
        Assert.Same(Root, plan.DestinationPage);
    }

    [Fact]
    public void AddressesThatPartAtTheFirstSegment_PopEveryPushedPage_ThoughALaterSegmentIsAlike()
    {
        var c = new ContentPage();

        // The addresses part at the first segment (a against x), so every page above the root is
        // popped even though b comes up again; the landing page is not on the stack.
        var plan = NavigationPlan.Create("galsanex://home/a/b/c", "//home/x/b", new[] { Root, A, B, c });

        Assert.Equal(new Page[] { c, B, A }, plan.Popping);
        Assert.Null(plan.DestinationPage);
    }

    [Fact]
    public void WithoutCurrentAddress_TheRequestIsMadeAbsolute_AndLandsOnTheRoot()
    {
        // With no current address, the relative "home" is made absolute and lands on the root
        // page.
        var plan = NavigationPlan.Create(null, new Uri("home", UriKind.Relative), new[] { Root });

        Assert.Equal(new Uri("galsanex://home"), plan.Destination);
        Assert.Same(Root, plan.DestinationPage);
    }

    [Fact]
    public void RequestForAnotherHost_PopsNothing_AndNamesNoPage()
    {
        // A different host shares no segment with the current address, so the stack is left alone.
        var plan = NavigationPlan.Create("galsanex://home/a", "//templatemanager", new[] { Root, A });

        Assert.Equal(new Uri("galsanex://templatemanager"), plan.Destination);
        Assert.Empty(plan.Popping);
        Assert.Null(plan.DestinationPage);
    }

    [Fact]
    public void OtherSchemes_AreReadAsGalsanexAddresses()
    {
        // Only the scheme changes; the host, path and query stay as they are.
        Assert.Equal(new Uri("galsanex://home/a?x=1"), NavigationPlan.NormalizeLocation("https://home/a?x=1"));
    }

    [Fact]
    public void Routes_AbsoluteAddressesBecomeGalsanexUris_OthersStayRelative_AndOnlyABareHostIsARouteHost()
    {
        // The "//" form becomes an absolute galsanex URI, while "/picklist/" loses its slashes and
        // stays relative.
        var home = new GalsanexRoute("Home", typeof(object), typeof(object), typeof(ContentPage), null, null, "//home");
        var pick = new GalsanexRoute("PickList", typeof(object), typeof(object), typeof(ContentPage), null, null, "/picklist/");

        Assert.Equal(new Uri("galsanex://home"), home.Routes[0]);
        Assert.True(home.IsRouteHost());
        Assert.Equal("picklist", pick.Routes[0].OriginalString);
        Assert.False(pick.IsRouteHost());
        // CombineUris appends the relative route to the host's address as a new segment.
        Assert.Equal(new Uri("galsanex://home/picklist"), GalsanexRoute.CombineUris(home.Routes[0], pick.Routes[0]));
    }
}
