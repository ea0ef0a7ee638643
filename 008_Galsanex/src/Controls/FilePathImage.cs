using Xamarin.Forms;

namespace Galsanex.Controls
{
    /// <summary>An image of the file at <see cref="FilePath"/>; shows nothing without a path.</summary>
    public class FilePathImage : Image
    {
        public static readonly BindableProperty FilePathProperty = BindableProperty.Create(nameof(FilePath), typeof(string), typeof(FilePathImage), null, propertyChanged: (b, o, n) => ((FilePathImage)b).Source = string.IsNullOrEmpty((string)n) ? null : ImageSource.FromFile((string)n));

        public string FilePath
        {
            get => (string)GetValue(FilePathProperty);
            set => SetValue(FilePathProperty, value);
        }
    }
}
