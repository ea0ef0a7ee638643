using Mvvm.Core;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// Standard sheets leave the page below usable; modal sheets block it behind a scrim.
    /// </summary>
    public enum SheetInteraction
    {
        Standard,
        Modal
    }

    /// <summary>Fit sizes the sheet to its content; Greedy takes the full sheet extent.</summary>
    public enum SheetSize
    {
        Fit,
        Greedy
    }

    /// <summary>Where a sheet opens: at the bottom, at the side, or by orientation (Auto).</summary>
    public enum SheetPosition
    {
        Auto,
        Bottom,
        Side
    }

    /// <summary>The sheet settings a screen change message carries.</summary>
    public interface ISheetMessage
    {
        SheetInteraction SheetInteraction { get; }

        SheetSize SheetSize { get; }

        bool ShowSheetThumb { get; }
    }

    /// <summary>The sheet settings a sheet's view model takes from its message.</summary>
    public interface ISheetViewModel
    {
        SheetInteraction SheetInteraction { get; }

        SheetSize SheetSize { get; }

        bool ShowSheetThumb { get; }
    }

    /// <summary>A page told by the navigation shell which message it is about to be shown or hidden for.</summary>
    public interface IPreparablePage
    {
        void PrepareToShow(ScreenChangeMessage message);

        void PrepareToHide(ScreenChangeMessage message);
    }
}
