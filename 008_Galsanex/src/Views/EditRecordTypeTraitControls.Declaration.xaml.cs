using System.Runtime.CompilerServices;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
	public partial class EditRecordTypeTraitControls
	{
	}
}
