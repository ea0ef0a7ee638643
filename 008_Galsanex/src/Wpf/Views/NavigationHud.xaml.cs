/*
 * Lays out the navigation HUD again on each render-size change. When the width is more than 100
 * greater than the height, it becomes a right-hand side panel: a three-row grid with horizontal
 * separators and rounded left corners. In every other case it becomes a top banner: a three-column
 * grid with vertical separators and rounded bottom corners.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GARRINIX.Geometry; using Galsanex.Data;
using MapControl;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Colors = System.Windows.Media.Colors;
using DependencyProperty = System.Windows.DependencyProperty;

namespace Galsanex.Wpf.Views
{
    public partial class NavigationHud
    {
        public NavigationHud()
        {
            InitializeComponent();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateHudLayout();
        }

        private void InvalidateHudLayout()
        {
            // For example, 900×700 gives 800 > 700, so the side panel is used, while 700×700 gives
            // 600, so the banner is used.
            if (ActualWidth - 100 > ActualHeight)
            {
                // Side panel height is 80% of the height, capped at 640: 700 gives 560, and 900
                // gives 640.
                OuterGrid.Height = System.Math.Min(ActualHeight * 0.8, 640);
                OuterGrid.Width = double.NaN;
                OuterGrid.VerticalAlignment = VerticalAlignment.Center;
                OuterGrid.HorizontalAlignment = HorizontalAlignment.Right;
                // Columns are cleared so only the row layout applies; ArrivedControls and
                // CenterControls share row 1, BearingControls takes row 2, and the separators sit
                // at the bottom of rows 0 and 1.
                InnerGrid.ColumnDefinitions.Clear();
                if (OuterGrid.RowDefinitions.Count != 3)
                {
                    InnerGrid.RowDefinitions.Clear();
                    InnerGrid.RowDefinitions.Add(new RowDefinition());
                    InnerGrid.RowDefinitions.Add(new RowDefinition());
                    InnerGrid.RowDefinitions.Add(new RowDefinition());
                    Grid.SetRow(ArrivedControls, 1);
                    Grid.SetRow(CenterControls, 1);
                    Grid.SetRow(BearingControls, 2);
                    Grid.SetRow(Separator1, 0);
                    Grid.SetRow(Separator2, 1);
                }

                // The separators become full-width lines one unit high.
                Separator1.HorizontalAlignment = Separator2.HorizontalAlignment = HorizontalAlignment.Stretch;
                Separator1.VerticalAlignment = Separator2.VerticalAlignment = VerticalAlignment.Bottom;
                Separator1.Width = Separator2.Width = double.NaN;
                Separator1.Height = Separator2.Height = 1;
                // The left corners are rounded and the right margin is zero, so the panel meets
                // the right edge.
                HudBorder.CornerRadius = new CornerRadius(12, 0, 0, 12);
                HudBorder.Margin = new Thickness(12, 12, 0, 12);
                DistanceControls.Margin = new Thickness(0);
                BearingControls.Margin = new Thickness(0);
            }
            else
            {
                // Banner width is three quarters of the width, capped at 760: 1200 gives 900,
                // which is capped to 760.
                OuterGrid.Width = System.Math.Min(ActualWidth * 3 / 4, 760);
                OuterGrid.Height = double.NaN;
                OuterGrid.VerticalAlignment = VerticalAlignment.Top;
                OuterGrid.HorizontalAlignment = HorizontalAlignment.Center;
                InnerGrid.RowDefinitions.Clear();
                // Rows are cleared first, and three columns are added only if the count is not
                // already three.
                if (InnerGrid.ColumnDefinitions.Count != 3)
                {
                    InnerGrid.ColumnDefinitions.Add(new ColumnDefinition());
                    InnerGrid.ColumnDefinitions.Add(new ColumnDefinition());
                    InnerGrid.ColumnDefinitions.Add(new ColumnDefinition());
                }

                // The separators become full-height lines one unit wide on the right of their
                // cells.
                Separator1.HorizontalAlignment = Separator2.HorizontalAlignment = HorizontalAlignment.Right;
                Separator1.VerticalAlignment = Separator2.VerticalAlignment = VerticalAlignment.Stretch;
                Separator1.Width = Separator2.Width = 1;
                Separator1.Height = Separator2.Height = double.NaN;
                HudBorder.CornerRadius = new CornerRadius(0, 0, 12, 12);
                HudBorder.Margin = new Thickness(12, 0, 12, 12);
                DistanceControls.Margin = new Thickness(0, 0, 12, 0);
                BearingControls.Margin = new Thickness(12, 0, 0, 0);
            }
        }
    }
}
