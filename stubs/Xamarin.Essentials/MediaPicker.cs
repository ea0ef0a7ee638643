// The host's stand-in for Xamarin.Essentials' device implementation: this machine has no camera and
// no photo picker, as a device without them.
namespace Xamarin.Essentials
{
    public static class MediaPicker
    {
        public static Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) =>
            Task.FromException<FileResult>(new FeatureNotSupportedException("This machine has no photo picker."));

        public static Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) =>
            Task.FromException<FileResult>(new FeatureNotSupportedException("This machine has no camera."));
    }

    public class MediaPickerOptions
    {
        public string Title { get; set; }
    }
}
