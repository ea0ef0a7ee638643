/*
 * Checks PageRoutes, the table that maps addresses to page types and message builders. The tests
 * cover its size and one page per route, lookup by whole name ignoring case and leading slashes,
 * absolute addresses found by their last segment, and messages built from a bare route that
 * view-models accept without their usual data.
 */
using System;
using System.Linq;
using Galsanex;
using Galsanex.Views.Licensing;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Forms;

/// <summary>The route table the navigator resolves addresses through.</summary>
public sealed class RouteTableTests
{
    [Fact]
    public void EveryRoute_NamesItsOwnPage()
    {
        // Exactly 65 routes with 65 distinct page types, so no two routes share a page; adding a
        // route changes both counts.
        Assert.Equal(65, PageRoutes.AllRoutes.Count);
        // Each route's page must derive from the Xamarin.Forms Page; a failure names the route.
        Assert.All(PageRoutes.AllRoutes, r => Assert.True(typeof(Page).IsAssignableFrom(r.PageType), r.RouteName));
        Assert.Equal(65, PageRoutes.AllRoutes.Select(r => r.PageType).Distinct().Count());
    }

    /// <summary>
    /// "import" and "importflow" reach different pages, so a name must match whole and not as a
    /// prefix; "//home" and "HOMESCREEN" reach the home page too.
    /// </summary>
    [Theory]
    [InlineData("home", typeof(HomeScreenPage))]
    [InlineData("//home", typeof(HomeScreenPage))]
    [InlineData("HOMESCREEN", typeof(HomeScreenPage))]
    [InlineData("import", typeof(ImportPage))]
    [InlineData("importflow", typeof(ImportFlowPage))]
    [InlineData("edittrait", typeof(EditTraitScreenPage))]
    [InlineData("recorddetails", typeof(RecordDetailsScreenPage))]
    [InlineData("recorddetailssheet", typeof(RecordDetailsSheetPage))]
    public void Addresses_FindTheirRoute_ByWholeNameIgnoringCase(string address, Type page)
    {
        Assert.Equal(page, PageRoutes.FindRouteForUri(new Uri(address, UriKind.Relative)).PageType);
    }

    [Fact]
    public void AbsoluteAddress_IsFoundByItsLastSegment_UnknownNamesFindNothing()
    {
        // CreateAbsoluteUri("home/about") is resolved by its last segment, "about".
        Assert.Equal(typeof(AboutPage), PageRoutes.FindRouteForUri(GalsanexRoute.CreateAbsoluteUri("home/about")).PageType);
        // An unknown name gives null instead of throwing, while a null address throws
        // ArgumentNullException.
        Assert.Null(PageRoutes.FindRouteForUri(new Uri("nosuchscreen", UriKind.Relative)));
        Assert.Throws<ArgumentNullException>(() => PageRoutes.FindRouteForUri(null));
    }

    [Fact]
    public void InviteUsersMessage_BuiltFromItsRoute_HasNoProject()
    {
        var address = new Uri("inviteuserstoproject", UriKind.Relative);
        // The builder gets the bare address, which carries no project, so ProjectName stays null.
        var message = (Galsanex.ViewModel.InviteUsersToProjectMessage)PageRoutes.FindRouteForUri(address).MessageBuilder(address);

        // What the screen reads as it appears.
        Assert.Null(message.ProjectName);
    }

    [Fact]
    public async System.Threading.Tasks.Task SelectListPopup_BuiltFromItsRoute_AppearsWithNoField()
    {
        var address = new Uri("selectlistpopup", UriKind.Relative);
        var message = (Galsanex.ViewModel.SelectListPopupMessage)PageRoutes.FindRouteForUri(address).MessageBuilder(address);
        var viewModel = new Galsanex.ViewModel.SelectListPopupViewModel();

        // A message with no field leaves the popup without a selectable field view-model and does
        // not throw.
        await viewModel.OnAppearing(message);

        Assert.Null(viewModel.SelectableFieldViewModel);
    }

    [Fact]
    public async System.Threading.Tasks.Task EditTemplateDetails_BuiltFromItsRoute_ClosesAsCancelled()
    {
        var address = new Uri("edittemplatedetails", UriKind.Relative);
        var message = (Galsanex.ViewModel.EditTemplateDetailsMessage)PageRoutes.FindRouteForUri(address).MessageBuilder(address);

        // With null services and a NullLogger, OnAppeared marks the bare message as cancelled.
        await new Galsanex.ViewModel.EditTemplateDetailsViewModel(null, null, null, null, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance).OnAppeared(message);

        Assert.True(message.Cancelled);
    }

    [Fact]
    public void AbsoluteAddressEndingInASlash_IsFoundByItsLastSegment()
    {
        // The trailing slash still leaves "about" as the last segment.
        Assert.Equal(typeof(AboutPage), PageRoutes.FindRouteForUri(new Uri("galsanex://home/about/")).PageType);
    }
}
