/*
 * Shows one record's details in a sheet and hides the sheet when a different kind of screen
 * request arrives. Details are loaded only on a first showing. The screen-request handler is
 * attached while the sheet is visible and detached on disappearing, on dispose, or when it fires.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Mvvm.Core;
using Galsanex.Ioc;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;

namespace Galsanex
{
	public class RecordDetailsSheetViewModel : SheetViewModel<RecordDetailsSheetMessage>
	{
		public RecordScreenGeometry ScreenGeometryData { get; private set; }

		public override async Task OnAppearing(RecordDetailsSheetMessage message)
		{
			// A reshow keeps the geometry that was already loaded.
			if(!message.IsReshow)
				await this.UpdateScreenGeometryData(message.ScreenGeometryData);

			await base.OnAppearing(message).ConfigureAwait(false);

			ScreenChangerHub.PreviewShowScreenRequested += OnPreviewShowScreen;
		}

		public override Task OnDisappearing(RecordDetailsSheetMessage message, CancelEventArgs cancelEventArgs)
		{
			ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewShowScreen;

			return base.OnDisappearing(message, cancelEventArgs);
		}

		public async Task UpdateScreenGeometryData(RecordScreenGeometry geometryData)
		{
			await geometryData.LoadDetails().ConfigureAwait(false);
			// Assigned only after LoadDetails completes, so the change notification comes after
			// the details are loaded.
			ScreenGeometryData = geometryData;
			RaisePropertyChanged(nameof(ScreenGeometryData));
		}


		protected override void Dispose(bool disposing)
		{
			ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewShowScreen;
			base.Dispose(disposing);
		}

		private async void OnPreviewShowScreen(object sender, PreviewScreenRequestEventArgs e)
		{
			// Show requests pass through. Any other request type hides this sheet once it has been
			// shown, and the handler detaches first so it acts only once.
			if (e.Request.Message.Type != ScreenRequestType.Show)
			{
				if (Message?.HasBeenShown ?? false)
				{
					ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewShowScreen;
					await e.HandleAsync(Message.Hide);
				}
			}
		}
	}
}
