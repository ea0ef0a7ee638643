/*
 * Exposes the toolkit's XCT.Init call through an instance method.
 */
using System.Runtime.CompilerServices;
using Xamarin.CommunityToolkit.Helpers;

namespace Xamarin.CommunityToolkit.Initializer
{
    sealed class XCTInitCaller
    {
        public void CallInit() => XCT.Init();
    }
}
