using System.Collections.Generic;
using System.Windows.Media;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Properties;
using Galsanex.ViewModel.Georeferencing;

namespace Galsanex.Wpf.Views.Georeferencing
{
	/// <summary>
	/// A way of entering ground control points.
	/// </summary>
	/// <param name="Method">The underlying capability — a point on the map, entered coordinates, GPS, or an existing record.</param>
	/// <param name="Name">The display name.</param>
	/// <param name="Description">One line saying when to use this method.</param>
	/// <param name="Icon">Glyph shown for the method.</param>
	/// <param name="Accent">Per-method color.</param>
	/// <param name="IsRecommended">True for the default way to add GCPs.</param>
	public record GcpMethodInfo(GcpInputMethod Method, string Name, string Description,
		AppIcon Icon, Brush Accent, bool IsRecommended);

	/// <summary>
	/// The registry of GCP input methods and their display info. Brushes are
	/// frozen when created.
	/// </summary>
	public static class GcpMethodCatalog
	{
		/// <summary>
		/// The methods in card order. Labels are title-cased from the
		/// string resources.
		/// </summary>
		public static readonly IReadOnlyList<GcpMethodInfo> All =
		[
			new GcpMethodInfo(GcpInputMethod.PickOnMap,
				TitleCase(StringResources.GcpMethodPickOnMap),
				StringResources.GcpMethodPickOnMapDescription,
				AppIcon.LandmarksDot, Freeze(System.Windows.Media.Color.FromRgb(234, 124, 44)), IsRecommended: true),
			new GcpMethodInfo(GcpInputMethod.EnterCoordinates,
				TitleCase(StringResources.GcpMethodEnterCoordinates),
				StringResources.GcpMethodEnterCoordinatesDescription,
				AppIcon.Globe, Freeze(System.Windows.Media.Color.FromRgb(47, 109, 184)), IsRecommended: false),
			new GcpMethodInfo(GcpInputMethod.UseGps,
				TitleCase(StringResources.GcpMethodUseGps),
				StringResources.GcpMethodUseGpsDescription,
				AppIcon.Motion, Freeze(System.Windows.Media.Color.FromRgb(47, 143, 74)), IsRecommended: false),
			new GcpMethodInfo(GcpInputMethod.PickRecord,
				TitleCase(StringResources.GcpMethodPickRecord),
				StringResources.GcpMethodPickRecordDescription,
				AppIcon.DocumentSearch, Freeze(System.Windows.Media.Color.FromRgb(123, 74, 176)), IsRecommended: false),
		];

		/// <summary>The catalog entry for <paramref name="method"/> (falls back to the recommended method).</summary>
		public static GcpMethodInfo For(GcpInputMethod method)
		{
			// Linear scan is enough for four entries; the first match wins if a method were listed
			// twice.
			for (int i = 0; i < All.Count; i++)
			{
				if (All[i].Method == method)
					return All[i];
			}
			// An unlisted method falls back to the first entry, which is the one marked
			// IsRecommended, so reordering All changes this fallback.
			return All[0];
		}

		private static string TitleCase(string text)
		{
			if (string.IsNullOrEmpty(text)) return text;
			// Only the first character is uppercased; the rest keeps its resource casing. Null and
			// empty strings are returned unchanged, since text[0] would throw on them.
			return char.ToUpperInvariant(text[0]) + text[1..];
		}

		private static System.Windows.Media.Brush Freeze(System.Windows.Media.Color color)
		{
			var brush = new SolidColorBrush(color);
			// Frozen so the static brush can be shared across every card and thread without change
			// notifications.
			brush.Freeze();
			return brush;
		}
	}

	/// <summary>
	/// One entry of the GCP method picker — wraps a <see cref="GcpMethodInfo"/>
	/// and tracks whether it is the selected one.
	/// </summary>
	public class GcpMethodOption : System.ComponentModel.INotifyPropertyChanged
	{
		public GcpMethodOption(GcpMethodInfo info)
		{
			Info = info;
		}

		/// <summary>The underlying method descriptor (icon, label, description).</summary>
		public GcpMethodInfo Info { get; }

		private bool _isActive;

		/// <summary>True while this method is the selected one.</summary>
		public bool IsActive
		{
			get => _isActive;
			set
			{
				// Raises PropertyChanged only on a real change, so setting the same value again
				// causes no binding refresh.
				if (_isActive != value)
				{
					_isActive = value;
					OnPropertyChanged();
				}
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
	}
}
