/*
 * Routing effect carrying one settable option, CascadeWorkaround, which the constructor sets to
 * true by default.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Effects
{
	public class TouchEffectWorkaround : RoutingEffect
	{
		private const string EffectId = "Galsanex.TouchEffectWorkaround";

		public TouchEffectWorkaround () : base (EffectId)
		{
			CascadeWorkaround = true;
		}

		public bool CascadeWorkaround { get; set; }
	}
}
