/*
 * The constructor loads the control's XAML; Log forwards to the logging overload with the runtime
 * type so entries name the concrete class.
 */
using System;

using Galsanex.Services.Logging;

using Xamarin.Forms;

namespace Galsanex
{
	public partial class TitledCarousel : ILoggable
	{
		#region Constructor
		public TitledCarousel()
		{
			InitializeComponent();
		}
		#endregion

		#region ILoggable Implementation
		public void Log(LogLevel level, string message, Exception? exception = null) =>
			this.Log(level, message, GetType(), exception);
		#endregion
	}
}
