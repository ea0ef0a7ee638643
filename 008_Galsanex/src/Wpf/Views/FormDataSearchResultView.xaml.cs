/*
 * Shows one search result's row as a strip of header cells in a side column, rebuilding the strip
 * whenever the data context or its RowData changes. A row that is not built yet is created on a
 * worker thread first, and a version counter drops any rebuild that a newer one has overtaken.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galsanex.Model;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for FormDataSearchResultView.xaml
    /// </summary>
    public partial class FormDataSearchResultView : UserControl
    {
        private FormDataSearchResult _viewModel;
        /// <summary>
        /// Bumped at the start of each rebuild; a rebuild that awaited the row load stops if the
        /// number has moved on.
        /// </summary>
        private int _gridVersion;

        public FormDataSearchResultView()
        {
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (DataContext is FormDataSearchResult vm)
            {
                vm.PropertyChanged += OnViewModelPropertyChanged;
                _viewModel = vm;
            }

            InvalidateGrid();
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (nameof(FormDataSearchResult.RowData).Equals(e.PropertyName))
            {
                Application.Current.BeginInvokeOnUI(InvalidateGrid);
            }
        }
        
        private async void InvalidateGrid()
        {
            var version = ++_gridVersion;
            RowDataGrid.Children.Clear();
            RowDataGrid.ColumnDefinitions.Clear();
            RowDataGrid.RowDefinitions.Clear();

            if (_viewModel?.RowData == null)
            {
                // With no row, the side column collapses to zero width and the main column loses
                // its upper limit.
                MainGrid.ColumnDefinitions[1].Width = new GridLength(0);
                
                MainGrid.ColumnDefinitions[0].MaxWidth = int.MaxValue;
                MainGrid.ColumnDefinitions[1].MinWidth = 0;
                
                return;
            }

            // The side column takes a quarter-star share clamped to 90 to 200 pixels, and the main
            // column keeps at least 100.
            MainGrid.ColumnDefinitions[1].Width = new GridLength(0.25, GridUnitType.Star);
            MainGrid.ColumnDefinitions[1].MaxWidth = 200;
            MainGrid.ColumnDefinitions[1].MinWidth = 90;
            
            MainGrid.ColumnDefinitions[0].MinWidth = 100;

            var result = _viewModel.RowData;
            if (result.IsRowLoaded == false)
            {
                var timer = Stopwatch.StartNew();
                await Task.Run(async () => await result.CreateRowAsync().ConfigureAwait(false)).ConfigureAwait(true);
                App.Logger.Debug($"Lazy loaded row for {_viewModel.FormDataName} in {timer.ElapsedMilliseconds} ms");
                // Example: rebuild 1 awaits the load, then a RowData change starts rebuild 2 and
                // sets the counter to 2; rebuild 1 returns here and leaves the grid to rebuild 2.
                if (version != _gridVersion)
                {
                    return;
                }
            }

            var index = 0;
            foreach (var fdh in result.Headers)
            {
                // One cell per header, placed in the column of the same index, each column 80 to
                // 350 pixels wide.
                var border = ExamHistoryView.CreateRowCell(index, fdh, Brushes.White, 16,
                    result, HorizontalAlignment.Left);
                border.Padding = new Thickness(5, 4, 5, 4);
                border.DataContext = result;

                var col = new ColumnDefinition {MinWidth = 80, MaxWidth = 350};
                RowDataGrid.ColumnDefinitions.Add(col);
                RowDataGrid.Children.Add(border);
                Grid.SetColumn(border, index);
                index++;
            }
        }
    }
}
