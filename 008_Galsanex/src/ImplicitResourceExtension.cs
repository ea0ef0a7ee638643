using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex
{
    /// <summary>
    /// Looks up an application resource by key, or for a type the implicit style of that type (kept
    /// under the type's full name), e.g. BasedOn="{galsanex:ImplicitResource KeyOrType={x:Type Label}}".
    /// A missing resource gives null, so a style is then based on nothing.
    /// </summary>
    [ContentProperty(nameof(KeyOrType))]
    public class ImplicitResourceExtension : IMarkupExtension
    {
        public object KeyOrType { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            var key = KeyOrType is Type type ? type.FullName : KeyOrType as string;
            if (key != null && Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var value))
                return value;
            return null;
        }
    }
}
