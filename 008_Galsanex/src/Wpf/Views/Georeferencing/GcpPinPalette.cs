using System.Windows.Media;
using Galsanex.ViewModel.Georeferencing;

namespace Galsanex.Wpf.Views.Georeferencing
{
	/// <summary>
	/// Shared brushes for the GCP map pin, so the chip and crosshair always
	/// agree on what each residual state looks like.
	/// </summary>
	public static class GcpPinPalette
	{
		/// <summary>Frozen brush helper; returns the same instance for fluent assignment.</summary>
		private static Brush Freeze(Brush brush)
		{
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// Active matches the PickOnMap accent, Good the Gps accent and Record the Record accent in
		/// GcpMethodCatalog, so pins and method cards share colors.
		/// </summary>
		public static readonly Brush Active = Freeze(new SolidColorBrush(Color.FromRgb(234, 124, 44))); // #EA7C2C
		public static readonly Brush Good = Freeze(new SolidColorBrush(Color.FromRgb(47, 143, 74))); // #2F8F4A
		public static readonly Brush Warning = Freeze(new SolidColorBrush(Color.FromRgb(217, 147, 18))); // #D99312
		public static readonly Brush Bad = Freeze(new SolidColorBrush(Color.FromRgb(196, 69, 69))); // #C44545
		public static readonly Brush Neutral = Freeze(new SolidColorBrush(Color.FromRgb(91, 100, 112))); // #5B6470
		public static readonly Brush Record = Freeze(new SolidColorBrush(Color.FromRgb(123, 74, 176))); // #7B4AB0

		/// <summary>
		/// Resolves the pin brush for one GCP. The active GCP always wins;
		/// otherwise state is judged by the residual state, and without one
		/// the GCP's completeness decides between good and neutral.
		/// </summary>
		public static Brush BrushFor(GcpItemViewModel gcp)
		{
			// The active check comes before the residual check, so a selected GCP shows Active
			// even when its residual is Bad.
			if (gcp.IsActive)
				return Active;

			switch (gcp.ResidualState)
			{
				case GcpResidualState.Good:
					return Good;
				case GcpResidualState.Warning:
					return Warning;
				case GcpResidualState.Bad:
					return Bad;
				default:
					// Any other residual state, including one with no result yet, falls back on
					// completeness: Good when complete, otherwise Neutral.
					return gcp.IsComplete ? Good : Neutral;
			}
		}
	}
}
