// Stand-in for Xamarin.CommunityToolkit: the toolkit's start call and the SafeArea value with its XAML converter.
using System.Globalization;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>Nothing platform-side to set up here; marks the toolkit as started.</summary>
        public static void Init() => IsInitialized = true;
    }

    [TypeConverter(typeof(SafeAreaTypeConverter))]
    public struct SafeArea
    {
        public SafeArea(bool uniformSafeArea)
            : this(uniformSafeArea, uniformSafeArea, uniformSafeArea, uniformSafeArea)
        {
        }

        public SafeArea(bool horizontal, bool vertical)
            : this(horizontal, vertical, horizontal, vertical)
        {
        }

        public SafeArea(bool left, bool top, bool right, bool bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public bool Left { get; }

        public bool Top { get; }

        public bool Right { get; }

        public bool Bottom { get; }

        public bool IsEmpty => !Left && !Top && !Right && !Bottom;
    }

    /// <summary>Reads "all", "horizontal,vertical" or "left,top,right,bottom" as booleans.</summary>
    public class SafeAreaTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null)
            {
                var parts = value.Split(',').Select(p => bool.Parse(p.Trim())).ToArray();
                switch (parts.Length)
                {
                    case 1:
                        return new SafeArea(parts[0]);
                    case 2:
                        return new SafeArea(parts[0], parts[1]);
                    case 4:
                        return new SafeArea(parts[0], parts[1], parts[2], parts[3]);
                }
            }

            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(SafeArea)}");
        }
    }
}
