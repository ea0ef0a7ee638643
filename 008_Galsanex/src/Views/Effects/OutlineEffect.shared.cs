using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
	/// <summary>
	/// Routing effect that asks the platform to draw an outline around the element; where no
	/// platform effect is registered under its id, it does nothing.
	/// </summary>
	public class OutlineEffect : RoutingEffect
	{
		private const string EffectId = "Galsanex.OutlineEffect";

		public OutlineEffect () : base (EffectId)
		{
		}
	}
}
