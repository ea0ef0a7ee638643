/*
 * Code-behind for a Xamarin.Forms view that edits record fields. A tap on a multi-select field
 * finds the selectable list behind the tapped element and opens a selection pop-up for it. Decimal
 * entries switch to a decimal keyboard input scope when the current culture uses a comma as its
 * decimal separator.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Mvvm.Core.Notification;
using Galsanex.Storage.Model.MetaData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Views.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EditRecordFieldsView : ContentView
	{
		public EditRecordFieldsView()
		{
			InitializeComponent();
		}


		async void OnMultiSelectTraitClicked(object sender, EventArgs e)
		{
			ISelectableListTraitData traitData = null;

			// The binding context may be the list itself, an item editor or display value
			// belonging to a list, or a record value editor wrapping a list.
			var bindingContext = (sender as BindableObject)?.BindingContext;

			switch (bindingContext)
			{
				case ISelectableListTraitData listTrait:
					traitData = listTrait;
					break;
				case ISelectableListItemEditor _:
				case TraitDataDisplayValue _:
					{
						switch (bindingContext)
						{
							case ISelectableListItemEditor editor:
								traitData = editor.SelectableParent;
								break;
							case TraitDataDisplayValue value:
								// Yields null unless the display value's trait data is an item
								// editor.
								traitData = (value.TraitData as ISelectableListItemEditor)?.SelectableParent;
								break;
						}
						break;
					}

				case RecordValueEditor editor:
					if (editor.TraitData is ISelectableListTraitData valueTrait)
					{
						traitData = valueTrait;
					}

					break;
			}

			if (traitData == null)
			{
				// The error text reports this view's own BindingContext, not the tapped element's.
				await ToastNotification.ShowError($"Failed to show multi-select pop-up {BindingContext}");
				return;
			}

			var message = new SelectListPopupMessage(traitData);
			await message.Show().ConfigureAwait(false);
		}

		void OnDecimalFieldSizeChanged(object sender, EventArgs e)
		{
			// The input scope is changed only for comma-separator cultures.
			if (sender is Controls.EntryView view && CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
			{
				KeyboardEffect.SetInputScope(view, InputScope.DecimalValue);
			}
		}
	}
}
