/*
 * Routing effect with no options, resolved by its EffectId string alone.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
	public class CustomKeyEffect : RoutingEffect
	{
		private const string EffectId = "Galsanex.CustomKeyEffect";

		public CustomKeyEffect () : base (EffectId)
		{
		}
	}
}
