/*
 * A content page exposing fixed row height and table width values, plus a change event that
 * derived pages raise through the protected method.
 */
namespace Galsanex.Views;
using System;

using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.Views.Pages;
using Xamarin.Forms;

public class ContentPageWithCustomToolbar : ContentPage, ICustomToolbarView
{
    public event EventHandler ToolbarItemsChanged;

    public float RowHeight => 56;
    public float TableWidth => 250;

    protected void OnToolbarItemsChanged()
    {
        // The null-conditional call skips raising when no handler is attached.
        ToolbarItemsChanged?.Invoke(this, EventArgs.Empty);
    }
}
