/*
 * Turns a GNSS receiver, a position or a bare fix quality into a brush for WPF bindings, and
 * returns gray for anything else. Receivers are coloured by fix type, and positions by estimated
 * horizontal error first, then by fix quality. All fix-quality colouring goes through
 * GetFixQualityBrush. Conversion runs one way only, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using GARRINIX.Devices;
using GARRINIX.Positioning;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// Converter to get a color brush for a given fix quality
	/// </summary>
	public class FixQualityBrushConverter : IValueConverter
	{
		/// <inheritdoc />
		public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
		{
			switch( value )
			{
				case IGnssReceiver receiver:
					switch( receiver.FixType )
					{
						case FixType.NotAvailable:
							// With no fix, a connected receiver shows red, while a disconnected
							// one breaks out to the gray default.
							if( receiver.IsConnected )
								return Brushes.Red;
							break;
						case FixType.TwoDimensional:
							return Brushes.Red;
						case FixType.ThreeDimensional:
							// A 3D fix with Invalid quality is red; any other quality uses the
							// shared map, e.g. DGPS gives DeepSkyBlue.
							return receiver.FixQuality == FixQuality.Invalid ? Brushes.Red : GetFixQualityBrush( receiver.FixQuality );
						// (a DifferentialFix case is left out: FixType has no such value)
					}

					// Any fix type not handled above also ends in gray.
					break;
				case GnssPosition position:
					{
						GnssPositionAccuracy accuracy = position.Accuracy;
						// This property pattern matches only when Accuracy is non-null and has a
						// horizontal error value; otherwise the fix quality decides.
						if( accuracy is { EstimatedHorizontalError: not null } )
						{
							var hError = position.Accuracy.EstimatedHorizontalError.Value;
							// The tests run in ascending order and the first match wins, e.g. an
							// error of 2.0 fails the 0.333 and 1 checks and returns LimeGreen; an
							// error of 10 or more falls through to the fix-quality colour.
							if( hError < 0.333d ) return Brushes.DeepSkyBlue;
							if( hError < 1d ) return Brushes.DodgerBlue;
							if( hError < 3d ) return Brushes.LimeGreen;
							if( hError < 5d ) return Brushes.YellowGreen;
							if( hError < 10d ) return Brushes.Gold;
						}

						return GetFixQualityBrush( position.FixQuality );
					}
				case FixQuality fixQuality:
					return GetFixQualityBrush( fixQuality );
			}

			return Brushes.Gray;
		}

		/// <inheritdoc />
		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Get the brush for a given fix quality
		/// </summary>
		private static object GetFixQualityBrush( FixQuality fixQuality )
		{
			switch( fixQuality )
			{
				case FixQuality.Invalid:
					return Brushes.Red;
				case FixQuality.GPS:
					return Brushes.Gold;
				case FixQuality.DGPS:
					return Brushes.DeepSkyBlue;
				case FixQuality.PPS:
				case FixQuality.RTK:
				case FixQuality.RTKFloat:
				case FixQuality.DeadReckoning:
					return Brushes.DeepSkyBlue;
				case FixQuality.Manual:
				case FixQuality.Simulation:
					return Brushes.MediumSeaGreen;
				case FixQuality.WAAS:
					return Brushes.DodgerBlue;
				default:
					// A FixQuality value with no case here throws out of Convert instead of
					// returning gray.
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
