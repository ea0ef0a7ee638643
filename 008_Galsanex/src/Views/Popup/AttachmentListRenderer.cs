/*
 * Attachment list view that, once its XAML is loaded, gives every attachment an image size taken
 * from the main page's width at that moment.
 */
using Galsanex.Services.Logging;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Popup
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AttachmentListRenderer : ILoggable
	{
		#region Constructor
		public AttachmentListRenderer()
        {
            InitializeComponent();

			// Set the size of the image controls to the initial window width
            var imageSize = GetWindowWidthBasedImageSize();
            Attachments.Attachments.ForEach(a => a.ImageSize = imageSize);
        }

		private double GetWindowWidthBasedImageSize()
		{
			// A main page 360 units wide gives 360 / 3.018 ≈ 119.3 per image; the size is set
			// once, so later width changes do not resize the images.
			return Xamarin.Forms.Application.Current.MainPage.Width / 3.018;
		}
        #endregion
    }
}
