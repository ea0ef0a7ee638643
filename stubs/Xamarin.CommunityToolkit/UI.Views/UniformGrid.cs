// Stand-in for Xamarin.CommunityToolkit: UniformGrid lays its children out in cells of one size, as many
// columns as fit the width.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class UniformGrid : Layout<View>
    {
        private double _cellWidth;
        private double _cellHeight;

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var visible = Children.Where(c => c.IsVisible).ToList();
            if (visible.Count == 0)
            {
                return new SizeRequest(Size.Zero);
            }

            _cellWidth = 0;
            _cellHeight = 0;
            foreach (var child in visible)
            {
                var size = child.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
                _cellWidth = Math.Max(_cellWidth, size.Width);
                _cellHeight = Math.Max(_cellHeight, size.Height);
            }

            var columns = GetColumns(widthConstraint, visible.Count);
            var rows = (int)Math.Ceiling(visible.Count / (double)columns);
            return new SizeRequest(new Size(columns * _cellWidth + Padding.HorizontalThickness, rows * _cellHeight + Padding.VerticalThickness));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var visible = Children.Where(c => c.IsVisible).ToList();
            if (visible.Count == 0)
            {
                return;
            }

            var columns = GetColumns(width, visible.Count);
            var cellWidth = width / columns;

            for (var i = 0; i < visible.Count; i++)
            {
                var row = i / columns;
                var column = i % columns;
                LayoutChildIntoBoundingRegion(visible[i], new Rectangle(x + column * cellWidth, y + row * _cellHeight, cellWidth, _cellHeight));
            }
        }

        private int GetColumns(double width, int count)
        {
            if (_cellWidth <= 0 || double.IsInfinity(width) || double.IsNaN(width))
            {
                return Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)));
            }

            return Math.Max(1, Math.Min(count, (int)(width / _cellWidth)));
        }
    }
}
