/*
 * Contract for a view that signals toolbar changes and reports row height and table width.
 */
namespace Galsanex.Views.Pages;

using System;

public interface ICustomToolbarView
{
    event EventHandler ToolbarItemsChanged;

    float RowHeight { get; }
    float TableWidth { get; }
}
