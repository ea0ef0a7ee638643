/*
 * Glide data fetcher that renders a map marker bitmap from a serialized MapMarkerOptions string
 * and serves it as a PNG input stream. Generation runs on a background task and reports back
 * through the Glide callback. The finished stream is kept, so another LoadData before Cleanup
 * reuses it. Cleanup closes the stream so the next load generates it again. Bitmaps are borrowed
 * from Glide's bitmap pool and returned to it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using AsyncAwaitBestPractices;
using Bumptech.Glide;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Data;
using Bumptech.Glide.Load.Engine.BitmapRecycle;
using Java.IO;
using Java.Lang;
using Exception = Java.Lang.Exception;

namespace Galsanex.Droid
{
    internal sealed class MarkerDataFetcher : Java.Lang.Object, IDataFetcher
    {
        /// <summary>
        /// PNG is lossless, so Android ignores this quality value.
        /// </summary>
        private const int Quality = 100;
        private readonly Galsanex.Droid.Map.IMarkerBitmapGenerator<Galsanex.Views.Map.MapMarkerOptions> _bitmapGenerator;
        private readonly Context _context;
        private readonly string _markerOptions;
        private InputStream _data;
        /// <summary>
        /// Backing buffer for _data; Cleanup releases the two together.
        /// </summary>
        private MemoryStream _stream;

        public MarkerDataFetcher(string markerOptions, Context context, Galsanex.Droid.Map.IMarkerBitmapGenerator<Galsanex.Views.Map.MapMarkerOptions> bitmapGenerator)
        {
            _markerOptions = markerOptions;
            _context = context;
            _bitmapGenerator = bitmapGenerator;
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
                // Nulling the field makes a later LoadData generate fresh data instead of handing
                // out a closed stream.
                _data = null;
            }

            if (_stream != null)
            {
                _stream.Close();
                _stream.Dispose();
                _stream = null;
            }
        }

        public void LoadData(Priority priority, IDataFetcherDataCallback callback)
        {
            // If we have already generated the data from a previous load, no need to do so again
            if (_data != null)
            {
                callback.OnDataReady(_data);
                return;
            }

            // The task is fired and not awaited, so results and failures reach Glide only through
            // the callback.
            Task.Run(() =>
            {
                IBitmapPool bitmapPool = Glide.Get(_context).BitmapPool;
                Bitmap bitmap = null;
                try
                {
                    // Get the serialized MapMarkerOptions
                    // the data is used as the unique identifier for this marker in Glide cache
                    if (!Galsanex.Views.Map.MapMarkerOptions.TryDeserialize(_markerOptions, out var markerOptions))
                    {
                        // This is a .NET exception, so it reaches the second catch and is wrapped
                        // before it is handed to Glide.
                        throw new ArgumentException($"The serialized map marker options ({_markerOptions}) could not be deserialized");
                    }
                    // The pool's Get is passed as the allocator so the generator can reuse pooled
                    // bitmaps.
                    bitmap = _bitmapGenerator.GenerateBitmap(markerOptions, bitmapPool.Get);
                    _stream = new MemoryStream();
                    bitmap.Compress(Bitmap.CompressFormat.Png!, Quality, _stream);
                    // Compress leaves the position at the end of the stream, so rewinding is
                    // needed; otherwise readers would see no bytes.
                    _stream.Seek(0, SeekOrigin.Begin);
                    _data = new BufferedInputStream(_stream);
                    callback.OnDataReady(_data);
                }
                catch (Exception exception)
                {
                    // Java exceptions go straight to Glide, while .NET exceptions below are first
                    // wrapped in a Java exception.
                    callback.OnLoadFailed(exception);
                }
                catch (System.Exception exception)
                {
                    callback.OnLoadFailed(new Exception(Throwable.FromException(exception)));
                }
                finally
                {
                    if (bitmap != null)
                    {
                        // The bitmap can go back to the pool here because its pixels were already
                        // encoded into the stream, or generation failed.
                        bitmapPool.Put(bitmap);
                    }
                }
            }).SafeFireAndForget();
        }

        /// <summary>
        /// Must match the InputStream data class registered in GalsanexGlideModule.
        /// </summary>
        public Class DataClass => Class.FromType(typeof(InputStream));

        public DataSource DataSource => DataSource.Local;
    }
}
