/*
 * Lets the user capture or pick a photo through the Xamarin.Essentials media picker. The picker is
 * always invoked through the application's UI dispatcher, and the code then continues off the
 * captured context. A captured photo comes back as a PhotoCaptureResult that can write the image
 * to a file later. A picked photo resolves to a file path directly.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LorroMex.IO; using DorneBex.Core.IO;
using Galsanex.Properties;
using Xamarin.Essentials;
using FileSystem = Xamarin.Essentials.FileSystem;
namespace Galsanex.Services
{
    public class MediaService : IMediaService
    {
        public MediaService(IApplication application)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
        }

        protected IApplication Application { get; }

        public virtual async Task<IPhotoCaptureResult> CapturePhoto(CancellationToken cancellationToken)
        {
            var options = new MediaPickerOptions
            {
                Title = StringResources.CapturePhoto
            };

            var file = await Application.InvokeOnUIAsync(
                () => MediaPicker.CapturePhotoAsync(options))
                .ConfigureAwait(false);

            // A null picker result, such as when no photo is taken, becomes a null result rather
            // than an exception.
            return file == null ?
                null : new PhotoCaptureResult(file.OpenReadAsync, file.FileName);
        }

        public virtual async Task<FilePath> PickPhoto()
        {
            var options = new MediaPickerOptions
            {
                Title = StringResources.PickAPhoto
            };

            var mediaFile = await Application.InvokeOnUIAsync(
                () => MediaPicker.PickPhotoAsync(options))
                .ConfigureAwait(false);

            if (mediaFile == null)
            {
                return null;
            }

            // A picked file whose full path exists on disk is used in place. Otherwise the
            // GetFilePath extension on the picker result supplies the path.
            if ((!string.IsNullOrEmpty(mediaFile.FullPath)
                    && System.IO.File.Exists(mediaFile.FullPath)))
            {
                return new FilePath(mediaFile.FullPath);
            }

            var cachePath = await mediaFile.GetFilePath()
                .ConfigureAwait(false);

            return cachePath;
        }

        /// <summary>
        /// Holds only a stream opener and a generated name, so no image data is read until
        /// GetFilePath runs.
        /// </summary>
        protected sealed class PhotoCaptureResult : IPhotoCaptureResult, IDisposable
        {
            private readonly Func<Task<Stream>> _openReadAsync;
            private readonly string _generatedFileName;

            public PhotoCaptureResult(Func<Task<Stream>> openReadAsync, string fileName)
            {
                _openReadAsync = openReadAsync ?? throw new ArgumentNullException(nameof(openReadAsync));
                var extension = Path.GetExtension(fileName);
                var now = DateTime.Now;
                // The name is fixed at construction from local time: IMG_, the date as yyyyMMdd,
                // an underscore, then the time as HHmmss, keeping the original extension. A
                // capture named photo.jpg therefore gets a .jpg name.
                _generatedFileName = $"IMG_{now:yyyyMMdd}_{now:HHmmss}{extension}";
            }

            public void Dispose()
            {
            }

            public Task<FilePath> GetFilePath()
                => FileResultExtensions.GetFilePath(_openReadAsync, _generatedFileName);
        }
    }
}
