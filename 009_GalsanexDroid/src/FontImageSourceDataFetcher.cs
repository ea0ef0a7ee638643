/*
 * Glide data fetcher that renders a serialized font-icon description into a PNG stream. LoadData
 * decodes the string into source, assets, color and size, and renders the icon on a background
 * task into a bitmap taken from Glide's bitmap pool. It then compresses the bitmap into a memory
 * stream and passes a buffered Java stream over it to the callback. The two streams are kept in
 * fields until Cleanup closes them. Cancel does nothing, so a render that has started always runs
 * to its end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using AsyncAwaitBestPractices;
using Bumptech.Glide;
using Bumptech.Glide.Load.Engine.BitmapRecycle;
using Galsanex.Views;

namespace Galsanex.Droid
{
    internal sealed class FontImageSourceDataFetcher : Java.Lang.Object, Bumptech.Glide.Load.Data.IDataFetcher
    {
        /// <summary>
        /// PNG is lossless, so Android ignores the quality value for this format.
        /// </summary>
        private const int Quality = 100;
        private readonly Context _context;
        private readonly string _fontImage;
        private Java.IO.InputStream? _data;
        private System.IO.MemoryStream? _stream;

        public FontImageSourceDataFetcher(string fontImage, Context context)
        {
            _fontImage = fontImage;
            _context = context;
        }
        
        public void Cancel()
        {
        }

        public void Cleanup()
        {
            if (_data != null)
            {
                _data.Close();
                _data.Dispose();
                _data = null;
            }

            if (_stream != null)
            {
                _stream.Close();
                _stream.Dispose();
                _stream = null;
            }
        }

        public void LoadData(Bumptech.Glide.Priority priority, Bumptech.Glide.Load.Data.IDataFetcherDataCallback callback)
        {
            // A call made after a successful load hands back the same stream and does not render
            // again.
            if (_data != null)
            {
                callback.OnDataReady(_data);
                return;
            }
            Task.Run(() =>
            {
                // `pool.Get` is passed as the bitmap factory so the render can reuse pooled
                // memory, and the finally block puts the bitmap back into the pool once the PNG
                // bytes exist.
                IBitmapPool pool = Glide.Get(_context).BitmapPool;
                Bitmap? bitmap = null;
                try
                {
                    (string imageSource, string assets, Xamarin.Forms.Color iconColor, double size) = AppIconImageSource.DeserializeComponents(_fontImage);
                    bitmap = FontImageSourceHandler.LoadImage(imageSource, assets, iconColor, size,
                        _context, CancellationToken.None, pool.Get);
                    _stream = new System.IO.MemoryStream();
                    bitmap.Compress(Bitmap.CompressFormat.Png!, quality: Quality, _stream);
                    // Compress leaves the position at the end of the written bytes, so the stream
                    // is rewound to let Glide read the PNG from its first byte.
                    _stream.Seek(0, SeekOrigin.Begin);
                    _data = new Java.IO.BufferedInputStream(_stream);
                    callback.OnDataReady(_data);
                }
                catch (Java.Lang.Exception ex)
                {
                    callback.OnLoadFailed(ex);
                }
                catch (System.Exception ex)
                {
                    // The callback accepts only Java exceptions, so .NET exceptions are wrapped
                    // through `Throwable.FromException` before they are reported.
                    callback.OnLoadFailed(new Java.Lang.Exception(Java.Lang.Throwable.FromException(ex)));
                }
                finally
                {
                    if (bitmap != null) pool.Put(bitmap);
                }
            }).SafeFireAndForget();
            
        }

        /// <summary>
        /// Glide uses DataClass to choose decoders that accept an InputStream, and DataSource marks
        /// the data as produced on the device.
        /// </summary>
        public Java.Lang.Class DataClass => Java.Lang.Class.FromType(typeof(Java.IO.InputStream));
        public Bumptech.Glide.Load.DataSource DataSource => Bumptech.Glide.Load.DataSource.Local;
    }
}
