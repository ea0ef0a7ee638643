// Stand-in for Xamarin.CommunityToolkit: DockLayout places each child at a side of the space left by the
// children before it; the last child fills what remains when LastChildFill is set.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public enum Dock
    {
        Left,
        Top,
        Right,
        Bottom
    }

    public class DockLayout : Layout<View>
    {
        public static readonly BindableProperty DockProperty =
            BindableProperty.CreateAttached("Dock", typeof(Dock), typeof(DockLayout), Dock.Left,
                propertyChanged: (b, o, n) => ((b as Element)?.Parent as DockLayout)?.InvalidateLayout());

        public static readonly BindableProperty LastChildFillProperty =
            BindableProperty.Create(nameof(LastChildFill), typeof(bool), typeof(DockLayout), true,
                propertyChanged: (b, o, n) => ((DockLayout)b).InvalidateLayout());

        public static Dock GetDock(BindableObject bindable) => (Dock)bindable.GetValue(DockProperty);

        public static void SetDock(BindableObject bindable, Dock value) => bindable.SetValue(DockProperty, value);

        public bool LastChildFill
        {
            get => (bool)GetValue(LastChildFillProperty);
            set => SetValue(LastChildFillProperty, value);
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double usedWidth = 0, usedHeight = 0, maxWidth = 0, maxHeight = 0;

            foreach (var child in Children.Where(c => c.IsVisible))
            {
                var size = child.Measure(Math.Max(0, widthConstraint - usedWidth), Math.Max(0, heightConstraint - usedHeight), MeasureFlags.IncludeMargins).Request;

                switch (GetDock(child))
                {
                    case Dock.Left:
                    case Dock.Right:
                        maxHeight = Math.Max(maxHeight, usedHeight + size.Height);
                        usedWidth += size.Width;
                        break;
                    default:
                        maxWidth = Math.Max(maxWidth, usedWidth + size.Width);
                        usedHeight += size.Height;
                        break;
                }
            }

            var width = Math.Max(maxWidth, usedWidth) + Padding.HorizontalThickness;
            var height = Math.Max(maxHeight, usedHeight) + Padding.VerticalThickness;
            return new SizeRequest(new Size(width, height));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            double left = x, top = y, right = x + width, bottom = y + height;
            var visible = Children.Where(c => c.IsVisible).ToList();

            for (var i = 0; i < visible.Count; i++)
            {
                var child = visible[i];
                var remainingWidth = Math.Max(0, right - left);
                var remainingHeight = Math.Max(0, bottom - top);

                if (LastChildFill && i == visible.Count - 1)
                {
                    LayoutChildIntoBoundingRegion(child, new Rectangle(left, top, remainingWidth, remainingHeight));
                    break;
                }

                var size = child.Measure(remainingWidth, remainingHeight, MeasureFlags.IncludeMargins).Request;

                switch (GetDock(child))
                {
                    case Dock.Left:
                        var leftWidth = Math.Min(size.Width, remainingWidth);
                        LayoutChildIntoBoundingRegion(child, new Rectangle(left, top, leftWidth, remainingHeight));
                        left += leftWidth;
                        break;
                    case Dock.Right:
                        var rightWidth = Math.Min(size.Width, remainingWidth);
                        LayoutChildIntoBoundingRegion(child, new Rectangle(right - rightWidth, top, rightWidth, remainingHeight));
                        right -= rightWidth;
                        break;
                    case Dock.Top:
                        var topHeight = Math.Min(size.Height, remainingHeight);
                        LayoutChildIntoBoundingRegion(child, new Rectangle(left, top, remainingWidth, topHeight));
                        top += topHeight;
                        break;
                    default:
                        var bottomHeight = Math.Min(size.Height, remainingHeight);
                        LayoutChildIntoBoundingRegion(child, new Rectangle(left, bottom - bottomHeight, remainingWidth, bottomHeight));
                        bottom -= bottomHeight;
                        break;
                }
            }
        }
    }
}
