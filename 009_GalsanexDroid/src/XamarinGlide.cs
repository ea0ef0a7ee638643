/*
 * Connects Xamarin.Forms image sources to Glide on Android. Helper methods turn file, URI, stream
 * and font sources into Glide request builders. Those builders are then loaded into an ImageView,
 * resolved into a standalone Bitmap, or sent through custom targets to a map marker or to an
 * awaitable task. Each entry point first checks that the hosting activity is still alive. The
 * stream and font helpers check this again, together with the cancellation token, after their
 * slower steps. Each marker keeps a MarkerTarget so a later CancelGlide can clear it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;
using Bumptech.Glide;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Load.Resource.Bitmap;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Bumptech.Glide.Request.Transition;
using Galsanex.Droid.Map;
using Galsanex.Model;
using Galsanex.Views;
using Galsanex.Views.Map;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Exception = Java.Lang.Exception;

namespace Galsanex.Droid
{
    public static class GlideExtensions
    {
        /// <summary>
        /// The error-triangle marker bitmap is built once, on the first marker load, and is then
        /// shared as the error drawable for every marker request.
        /// </summary>
        private static readonly Lazy<Android.Graphics.Drawables.BitmapDrawable> MarkerError = new(() =>
        {
            PlacemarkMapMarkerOptions options = new(AppIcon.ErrorTriangle, ResourceKeys.ErrorColor, MapMarkerState.Start, AppTheme.Unspecified);
            Bitmap? bitmap = MarkerBitmapGenerator.GenerateBitmap(options, Bitmap.CreateBitmap);
            return new Android.Graphics.Drawables.BitmapDrawable(Xamarin.Essentials.Platform.AppContext.Resources, bitmap);
        });

        /// <summary>
        /// A single logging listener is shared by every request built here.
        /// </summary>
        private static readonly Lazy<LoggingRequestListener> LoggingListener = new(() => new()); 

        public static async Task LoadViaGlide(this ImageView imageView, ImageSource? source, CancellationToken token)
        {
            try
            {
                // When the view has lost its native peer, or its activity is finishing or
                // destroyed, any pending Glide load for it is cancelled and nothing new starts.
                if (!IsActivityAlive(imageView, source))
                {
                    imageView.CancelGlide();
                    return;
                }

                RequestManager request = Glide.With(imageView.Context);
                RequestBuilder? rb = null;
                if (source == null)
                {
                    Clear(request, imageView);
                    return;
                }

                // A source of any other type leaves rb null, so the view is cleared below.
                switch (source)
                {
                    case FileImageSource fileSource:
                        rb = HandleFileImageSource(request, imageView.Context, fileSource);
                        break;
                    case UriImageSource uriSource:
                        rb = HandleUriImageSource(request, uriSource);
                        break;
                    case StreamImageSource streamSource:
                        // Reading a stream is awaited, so the handler receives a liveness check
                        // that it can run again after each await, in case the activity dies in the
                        // meantime.
                        rb = await HandleStreamImageSource(request, streamSource, token,
                                () => !IsActivityAlive(imageView, source));
                        break;
                    case FontImageSource font:
                        rb = HandleFontImageSource(request, imageView.Context, font, token,
                            () => !IsActivityAlive(imageView, source));
                        break;
                }
                // The image is scaled down to fit inside the view while keeping its aspect ratio,
                // failures are logged, and disk caching is turned off.
                rb = rb?.Downsample(DownsampleStrategy.CenterInside)
                       .Error(2131165330)
                       .AddListener(LoggingListener.Value)
                       .SetDiskCacheStrategy(DiskCacheStrategy.None);
                // rb is null for an unsupported source type, or when a handler gave up, for
                // example on an empty buffer, a `None` icon or cancellation.
                if (rb == null)
                {
                    Clear(request, imageView);
                    return;
                }
                
                // The view is made visible again here because Clear hides it whenever an earlier
                // source was empty.
                imageView.Visibility = ViewStates.Visible;
                rb.Into(imageView);
            }
            catch (Exception ex)
            {
                Log.Error("Glide", ex, "Could not load image into image view");
            }
            catch (System.Exception ex)
            {
                Log.Error("Glide", Java.Lang.Throwable.FromException(ex), "Could not load image into image view");
            }
        }

        /// <summary>
        /// Hides the view, drops its current bitmap and cancels any Glide request bound to it.
        /// </summary>
        private static void Clear(RequestManager request, ImageView imageView)
        {
            imageView.Visibility = ViewStates.Gone;
            imageView.SetImageBitmap(null);
            request.Clear(imageView);
        }

        private static RequestBuilder HandleFileImageSource(RequestManager request, Context context, FileImageSource source)
        {
            string file = source.File!;
            int resourceId = ResourceManager.GetDrawableId(context, file);
            // A file name that matches a drawable resource loads that resource through its boxed
            // integer id. Any other name goes to Glide as a plain path string.
            RequestBuilder image = resourceId != 0 ? request.Load((Java.Lang.Object)resourceId) : request.Load(file);
            return image;
        }
        
        /// <summary>
        /// Returns null for a `None` icon, a size of zero or less, a missing context, an empty
        /// serialization or a cancellation. Otherwise it returns a bitmap request for the
        /// serialized string, and `Override(int.MinValue)` is Glide's original-size value.
        /// </summary>
        private static RequestBuilder? HandleFontImageSource(RequestManager request, Context context, FontImageSource fontImageSource, CancellationToken token, Func<bool> cancelled)
        {
            if (fontImageSource is AppIconImageSource { Icon: AppIcon.None}) return null;
            if (fontImageSource.Size <= 0) return null;
            if (context == null) return null;

            string fontImage = AppIconImageSource.Serialize(fontImageSource);
            if (string.IsNullOrEmpty(fontImage)) return null;

            if (token.IsCancellationRequested || cancelled()) return null;

            return request.AsBitmap()
                          .Load(fontImage)
                          .Override(int.MinValue);
        }

        internal static void CancelGlide(this Marker marker)
        {
            // The target is removed from the marker, so a second call finds none and returns
            // early.
            MarkerTarget? target = marker.RemoveGlideTarget();
            if (target == null)return;
            Glide.With(Xamarin.Essentials.Platform.AppContext).Clear(target);
        }

        internal static void CancelGlide(this ImageView imageView)
        {
            if (imageView.Handle == IntPtr.Zero) return;
            // Clearing goes through the application context, so it still works after the view's
            // own activity has been destroyed.
            Glide.With(Xamarin.Essentials.Platform.AppContext).Clear(imageView);
        }

        private static async Task<RequestBuilder?> HandleStreamImageSource(RequestManager request, StreamImageSource source, CancellationToken token, Func<bool> cancelled)
        {
            // Byte buffers go straight to Glide, and empty sources give null. Any other stream is
            // copied into memory, because Glide is handed a byte array and the source stream is
            // disposed when this method returns.
            if (token.IsCancellationRequested || cancelled()) return null;

            switch (source)
            {
                case ByteBufferImageSource byteBufferImageSource:
                    if (byteBufferImageSource.Buffer == null || byteBufferImageSource.Buffer.Length < 1) return null;
                    return request.AsDrawable().Load(byteBufferImageSource.Buffer);
                case {IsEmpty: true}:
                    return null;
            }

            MemoryStream memoryStream = new();

            try
            {
                // ToArray copies the bytes before the memory stream is disposed in finally, so the
                // request never depends on either stream.
                await using Stream? stream = await source.Stream!(token).ConfigureAwait(false);
                if (token.IsCancellationRequested || cancelled()) return null;
                if (stream == null) return null;

                await stream.CopyToAsync(memoryStream, token).ConfigureAwait(false);
                if (token.IsCancellationRequested || cancelled()) return null;

                return request.AsDrawable().Load(memoryStream.ToArray());
            }
            finally
            {
                await memoryStream.DisposeAsync();
            }
        }

        private static RequestBuilder HandleUriImageSource(RequestManager request, UriImageSource source)
        {
            string imageUri = source.Uri!.OriginalString;
            return request.Load(imageUri);
        }

        private static bool IsActivityAlive(ImageView imageView, ImageSource? source)
        {
            // The view counts as alive only while its Java peer exists and its context, or the
            // current activity, is neither finishing nor destroyed.
            return imageView.Handle != IntPtr.Zero && IsActivityAlive(imageView.Context);
        }
        
        internal static bool IsActivityAlive(Context? context)
        {
            // An application context is not an Activity, so the current activity is used in its
            // place.
            Android.App.Activity? activity = context as Android.App.Activity ?? Xamarin.Essentials.Platform.CurrentActivity;
            if (activity == null) return false;
            if (activity.IsFinishing) return false;
            if (activity.IsDestroyed) return false;

            return true;
        }

        /// <summary>
        /// Resolves a source into a Bitmap owned by the caller. It builds the same requests as the
        /// ImageView overload, submits one as a future and waits for it on a pool thread. It then
        /// copies the result and clears the future. Any failure, an unsupported type or a result
        /// that is not a bitmap gives null, and errors are logged rather than thrown.
        /// </summary>
        internal static async Task<Bitmap?> LoadViaGlide(this ImageSource? source, Context? context, CancellationToken token)
        {
            try
            {
                if (source == null) return null;
                if (!IsActivityAlive(context))
                {
                    return null;
                }
                
                RequestManager requestManager = Glide.With(context!);
                RequestBuilder? rb = null;
                switch (source)
                {
                    case FileImageSource fileSource:
                        rb = HandleFileImageSource(requestManager, context!, fileSource);
                        break;
                    case UriImageSource uriSource:
                        rb = HandleUriImageSource(requestManager, uriSource);
                        break;
                    case StreamImageSource streamSource:
                        rb = await HandleStreamImageSource(requestManager, streamSource, token,
                                () => !IsActivityAlive(context));
                        break;
                    case FontImageSource font:
                        rb = HandleFontImageSource(requestManager, context!, font, token, () => !IsActivityAlive(context));
                        break;
                }

                if (rb == null) return null;

                IFutureTarget? future = null;
                // Transformations are turned off so the bitmap stays in the form it was decoded
                // in.
                rb.AddListener(LoggingListener.Value).DontTransform_T();
                try
                {
                    future = rb.Submit();
                    // future.Get blocks, so it runs on a pool thread. The token only prevents that
                    // task from starting and does not stop a Get that is already waiting.
                    Java.Lang.Object bitmap = await Task.Run(() => future!.Get(), token).ConfigureAwait(true);
                    
                    // A null config falls back to ARGB_8888, so the copy always has a valid pixel
                    // format.
                    if (bitmap is Bitmap b) return b.Copy(b.GetConfig() ?? Bitmap.Config.Argb8888!, false);
                    if (bitmap is BitmapDrawable { Bitmap: { } db }) return db.Copy(db.GetConfig() ?? Bitmap.Config.Argb8888!, false);
                }
                finally
                {
                    // Releasing the future returns its resources to Glide. The bitmap returned
                    // above is a copy, so it stays valid after clearing.
                    if (future != null)
                    {
                        Glide.With(context!).Clear(future);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Glide", ex, "Could not generate image");
            }
            catch (System.Exception ex)
            {
                Log.Error("Glide", Java.Lang.Throwable.FromException(ex), "Could not generate image");
            }

            return null;
        }

        /// <summary>
        /// Loads a path into a BitmapTarget and awaits it. Cancelling clears the target on the main
        /// thread, which Glide requires, and the clear finishes the wait with null. Unlike the
        /// ImageSource overload, the bitmap returned is Glide's own resource and not a copy.
        /// </summary>
        internal static async Task<Bitmap?> LoadViaGlide(this string? filePath, Android.Content.Context context,
            CancellationToken token)
        {
            if (!IsActivityAlive(context))
            {
                return null;
            }

            BitmapTarget target = new();
            Glide.With(context).Load(filePath).SetDiskCacheStrategy(DiskCacheStrategy.None)
                .AddListener(LoggingListener.Value).Into(target);
            using CancellationTokenRegistration registration = token.Register(() =>
                Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
                    Glide.With(Xamarin.Essentials.Platform.AppContext).Clear(target)));
            // This completes when Glide reports success, failure or a cleared load.
            return await target.WaitForResourceReady().ConfigureAwait(true);
        }

        /// <summary>
        /// Every load for a marker goes through that marker's one stored target, so Glide replaces
        /// the earlier request when a new one is bound to the same target. A failed load shows the
        /// error-triangle bitmap.
        /// </summary>
        internal static void LoadWithGlide(this Marker marker, MapMarkerOptions options, Context context)
        {
            if (!IsActivityAlive(context))
            {
                return;
            }

            MarkerTarget target = marker.GetOrAddGlideTarget();
            RequestManager request = Glide.With(context);
            string markerData = options.Serialize();
            RequestBuilder drawable = request.Load(markerData)
                .SetDiskCacheStrategy(DiskCacheStrategy.None)
                .AddListener(LoggingListener.Value)
                .Error(MarkerError.Value);
            drawable.Into(target);
        }
    }

    /// <summary>
    /// Glide target that writes each load result into the icon of one map marker.
    /// </summary>
    internal sealed class MarkerTarget : CustomTarget
    {
        private readonly Marker _marker;

        public MarkerTarget(Marker marker)
        {
            _marker = marker;
        }

        /// <summary>
        /// A cleared load keeps whatever icon the marker shows now.
        /// </summary>
        public override void OnLoadCleared(Android.Graphics.Drawables.Drawable? p0)
        {
        }

        public override void OnLoadFailed(Android.Graphics.Drawables.Drawable? errorDrawable)
        {
            UpdateMarkerIcon((errorDrawable as BitmapDrawable)?.Bitmap);
        }

        public override void OnResourceReady(Java.Lang.Object resource, ITransition? transition)
        {
            // Only Bitmap and BitmapDrawable results give a bitmap. Any other drawable leads to
            // the empty marker bitmap.
            Bitmap? bitmap = resource as Bitmap ?? (resource as BitmapDrawable)?.Bitmap;
            UpdateMarkerIcon(bitmap);
        }


        private void UpdateMarkerIcon(Bitmap? bitmap)
        {
            try
            {
                // A null bitmap, such as an error drawable that does not wrap a bitmap, is
                // replaced by the empty marker bitmap.
                _marker.SetIcon(bitmap == null ? BitmapDescriptorFactory.FromBitmap(MarkerBitmapGenerator.EmptyBitmap) : BitmapDescriptorFactory.FromBitmap(bitmap));
            }
            catch (Exception ex)
            {
                Log.Error("Glide", ex, "An error occurred while setting a map marker icon");
            }
            catch (System.Exception ex)
            {
                Log.Error("Glide", Java.Lang.Throwable.FromException(ex), "An error occurred while setting a map marker icon");
            }
        }
    }

    /// <summary>
    /// Glide target that completes a task exactly once, with the loaded bitmap or with null.
    /// TrySetResult ignores any callback that comes after the first.
    /// </summary>
    internal sealed class BitmapTarget : CustomTarget
    {
        private readonly TaskCompletionSource<Bitmap?> _tcs = new();

        public override void OnLoadCleared(Android.Graphics.Drawables.Drawable? p0)
        {
            _tcs.TrySetResult(null);
        }

        public override void OnLoadFailed(Android.Graphics.Drawables.Drawable? errorDrawable)
        {
            _tcs.TrySetResult(null);
        }

        public override void OnResourceReady(Java.Lang.Object resource, ITransition? transition)
        {
            // Resources that are neither a Bitmap nor a BitmapDrawable complete the task with
            // null.
            _tcs.TrySetResult(resource as Bitmap ?? (resource as BitmapDrawable)?.Bitmap);
        }

        public Task<Bitmap?> WaitForResourceReady()
        {
            return _tcs.Task;
        }

    }
}
