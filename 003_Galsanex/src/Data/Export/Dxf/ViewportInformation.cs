/*
 * Keeps a running bounding box over coordinates passed one at a time to UpdateForCoordinate. The
 * center, width and height are derived from it, and the box can be widened to a minimum size
 * around its center. The limits start inverted (minimums at double.MaxValue, maximums at
 * double.MinValue), so the first coordinate sets all four.
 */
using NetTopologySuite.Geometries;


namespace Galsanex.Data.Export.Dxf
{
    public class ViewportInformation
    {
        public double MinX { get; set; } = double.MaxValue;

        public double MaxX { get; set; } = double.MinValue;

        public double MinY { get; set; } = double.MaxValue;

        public double MaxY { get; set; } = double.MinValue;

        public ViewportInformation() { }

        /// <summary>
        /// Each axis is checked on its own, so one coordinate can move both a minimum and a
        /// maximum, as the first one does.
        /// </summary>
        public void UpdateForCoordinate(Coordinate coordinate)
        {
            if (coordinate.X < this.MinX)
            {
                this.MinX = coordinate.X;
            }

            if (coordinate.X > this.MaxX)
            {
                this.MaxX = coordinate.X;
            }

            if (coordinate.Y < this.MinY)
            {
                this.MinY = coordinate.Y;
            }

            if (coordinate.Y > this.MaxY)
            {
                this.MaxY = coordinate.Y;
            }
        }

        public double CenterX => (((this.MaxX - this.MinX) / 2) + this.MinX);

        public double CenterY => (((this.MaxY - this.MinY) / 2) + this.MinY);

        /// <summary>
        /// Before any coordinate is added, MaxY minus MinY overflows to negative infinity. Height
        /// and Width are then infinite, and EnsureMinimumDimensions changes nothing.
        /// </summary>
        public double Height => System.Math.Abs(this.MaxY - this.MinY);

        public double Width => System.Math.Abs(this.MaxX - this.MinX);

        /// <summary>
        /// Ensures viewport dimensions are not too small by expanding to minimum size around center.
        /// </summary>
        public void EnsureMinimumDimensions(double minWidth, double minHeight)
        {
            // The center is taken before either axis changes, so the box grows evenly: X from 10
            // to 12 with minWidth 10 has center 11 and becomes 6 to 16.
            var centerX = this.CenterX;
            var centerY = this.CenterY;

            if (this.Width < minWidth)
            {
                double halfMinWidth = minWidth / 2;
                this.MinX = centerX - halfMinWidth;
                this.MaxX = centerX + halfMinWidth;
            }

            if (this.Height < minHeight)
            {
                double halfMinHeight = minHeight / 2;
                this.MinY = centerY - halfMinHeight;
                this.MaxY = centerY + halfMinHeight;
            }
        }
    }
}
