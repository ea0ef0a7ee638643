/*
 * Builds a table cell with two columns: a narrow icon column, and a column holding a one-line bold
 * header above a value view. When the binding context changes, the cell detaches its handlers from
 * the previous cell view model and its header. It then takes the new context as its view model and
 * fills the header text, icon and color from that view model's Header. Changes to the Header
 * property, or to the header's Text, HasIcon or Icon, run the same refresh. Each refresh moves the
 * header subscription to the current header object.
 */
using Galsanex.Model;
using Galsanex.ViewModel;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;

namespace Galsanex.Views
{
    public class RecordCellView : ContentView
    {
        /// <summary>
        /// Applied as the inner grid's MinimumWidthRequest.
        /// </summary>
        public const int MinimumWidth = 260;

        public RecordCellView()
        {
            Icon = new AppIconView
            {
                TranslationX = -4,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 15
            };

            HeaderLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };

            DisplayValue = new TraitDataDisplayValueView();
            // Row 1 is the star-height row, so the value fills the space below the auto-height
            // header in row 0.
            Grid.SetRow(DisplayValue, 1);

            InnerGrid = new Grid
            {
                RowSpacing = 0,
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                },
                MinimumWidthRequest = MinimumWidth,
                Children =
                {
                    { HeaderLabel },
                    { DisplayValue },
                },
            };

            // Column 1 is the star-width column; the icon sits in the 22-unit column 0.
            Grid.SetColumn(InnerGrid, 1);

            Content = new Grid
            {
                Margin = new Thickness(0, 4),
                ColumnSpacing = 0,
                RowSpacing = 0,
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = 22 },
                    new ColumnDefinition { Width = GridLength.Star },
                },
                Children =
                {
                    { Icon },
                    { InnerGrid },
                },
            };
        }

        public Grid InnerGrid { get; }

        public AppIconView Icon { get; }
        public Label HeaderLabel { get; }
        public TraitDataDisplayValueView DisplayValue { get; }
        public RecordDataCellViewModel ViewModel { get; private set; }

        RecordDataColumnHeader HeaderViewModel { get; set; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            
            // Handlers come off the old view model and header before the context is replaced;
            // otherwise the old objects would keep refreshing this cell.
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;

                if (HeaderViewModel != null)
                {
                    HeaderViewModel.PropertyChanged -= OnHeaderViewModelPropertyChanged;
                }
            }

            ViewModel = BindingContext as RecordDataCellViewModel;
            SetInheritedBindingContext(Content, BindingContext);

            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
                InvalidateState();
            }

            // DisplayValue receives ViewModel, which is null when the new context is not a
            // RecordDataCellViewModel.
            if (DisplayValue.BindingContext != BindingContext)
            {
                SetInheritedBindingContext(DisplayValue, ViewModel);
            }
        }

        /// <summary>
        /// Expects ViewModel to be non-null; both callers run only while a view model is attached.
        /// </summary>
        void InvalidateState()
        {
            if (HeaderViewModel != null)
            {
                HeaderViewModel.PropertyChanged -= OnHeaderViewModelPropertyChanged;
            }

            HeaderViewModel = ViewModel.Header;

            if (HeaderViewModel != null)
            {
                HeaderViewModel.PropertyChanged += OnHeaderViewModelPropertyChanged;
            }

            var text = HeaderViewModel?.Text;
            // Only the last line of a multi-line header is shown; for example, "Group\nWeight"
            // becomes "Weight". A null header leaves the label text null.
            HeaderLabel.Text = text?.Contains('\n') == true ? text.Split('\n').Last() : text;
            Icon.Icon = HeaderViewModel?.Icon ?? AppIcon.None;

            // The color is changed only when the header supplies one, so a cell with no header
            // color keeps its previous icon color.
            if (HeaderViewModel?.Color != null)
            {
                Icon.IconColor = Color.FromHex(HeaderViewModel?.Color);
            }

            // The icon is hidden when there is no header or HasIcon is not true.
            Icon.IsVisible = HeaderViewModel?.HasIcon == true;
        }

        void OnHeaderViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
            case nameof(RecordDataColumnHeader.Text):
            case nameof(RecordDataColumnHeader.HasIcon):
            case nameof(RecordDataColumnHeader.Icon):
                InvalidateState();
                break;
            }
        }

        void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
            case nameof(ViewModel.Header):
                InvalidateState();
                break;
            }
        }
    }
}
