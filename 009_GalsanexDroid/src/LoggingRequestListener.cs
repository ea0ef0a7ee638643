/*
 * Glide request listener that logs failed loads through the app's logger and otherwise leaves
 * Glide's default handling in place.
 */
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using Java.Lang;
using LorroMex.Logging;
using Java.IO;

namespace Galsanex.Droid
{
    internal sealed class LoggingRequestListener : Java.Lang.Object, IRequestListener
    {
        private ILogger _logger;

        public bool OnLoadFailed(GlideException e, Java.Lang.Object model, ITarget target, bool isFirstResource)
        {
            var logger = _logger ?? GetLogger();
            logger?.Error($"Glide failed to load an image for {model}", e);
            // Returning false lets Glide carry on with its own failure handling, such as showing
            // the target's error drawable.
            return false;
        }

        public bool OnResourceReady(Java.Lang.Object resource, Java.Lang.Object model, ITarget target, DataSource dataSource, bool isFirstResource)
        {
            // Returning false lets Glide deliver the loaded resource to the target as usual.
            return false;
        }

        private ILogger GetLogger()
        {
            // The logger is cached after the first successful lookup. If the current application
            // isn't App, nothing is cached and the failure is not logged.
            return _logger ?? (_logger = (Xamarin.Forms.Application.Current as App)?.Logger);
        }
    }
}
