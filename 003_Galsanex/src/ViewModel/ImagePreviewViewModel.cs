/*
 * Shows one image file, taking the displayed name from the file path, with a close command that
 * hides the hosting screen.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core.IO; using Galsanex.Services;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    public class ImagePreviewViewModel : ScreenViewModel<ImagePreviewMessage>
    {
        public ImagePreviewViewModel(FilePath imageFilePath)
        {
            ImageFilePath = imageFilePath;
            ImageName = imageFilePath.Name;
            CloseCommand = new AsyncRelayCommand(Close);
        }

        public string ImageName { get; }

        public AsyncRelayCommand CloseCommand { get; }

        public FilePath ImageFilePath { get; }

        private Task Close()
        {
            // Closing before a message is attached completes without doing anything.
            if (Message == null)
            {
                return Task.CompletedTask;
            }

            return Message.Hide();
        }
    }
}
