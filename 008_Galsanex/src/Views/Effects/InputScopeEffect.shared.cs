/*
 * Routing effect with no options, added and removed by KeyboardEffect.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
	public class InputScopeEffect : RoutingEffect
	{
		public InputScopeEffect ()
			: base ("Galsanex.InputScopeEffect")
		{
		}
	}
}
