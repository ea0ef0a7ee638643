/*
 * Turns a bindable byte array into an image stream: whenever the bound buffer changes, the
 * property-changed callback rebuilds the stream factory so images load from the latest bytes.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Galsanex.Views
{
    public sealed class ByteBufferImageSource : StreamImageSource
    {
        public static readonly BindableProperty BufferProperty = 
            BindableProperty.Create("Buffer", typeof(byte[]), typeof(ByteBufferImageSource), propertyChanged: WhenBufferChanges);

        static void WhenBufferChanges(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as ByteBufferImageSource)?.UpdateStream();
        }

        public byte[] Buffer
        {
            get { return (byte[])GetValue(BufferProperty); }
            set { SetValue(BufferProperty, value); }
        }

        void UpdateStream()
        {
            // A null or empty buffer clears the stream instead of supplying an empty one.
            if (Buffer == null || Buffer.Length == 0)
            {
                Stream = null;
                return;
            }

            // Each call wraps the current Buffer in a new MemoryStream, so every load starts
            // reading at position zero.
            Stream = (CancellationToken _) => Task.FromResult((Stream)new MemoryStream(Buffer));
        }
    }
}
