/*
 * Chooses the DataTemplate for a trait value with the same type rules as
 * TraitDataDisplayValueView. Select lists get SelectableValueTemplate and attachment lists get
 * AttachmentTemplate. Trait and related-trait cells are judged by their inner view model, and
 * everything else gets DefaultTemplate. The three templates are settable properties assigned from
 * outside.
 */
using System;
using System.Linq;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;

namespace Galsanex.Views
{
	public class TraitDataDisplayValueViewTemplateSelector : Xamarin.Forms.DataTemplateSelector
	{
		public Xamarin.Forms.DataTemplate AttachmentTemplate { get; set; }

		public Xamarin.Forms.DataTemplate DefaultTemplate { get; set; }

		public Xamarin.Forms.DataTemplate SelectableValueTemplate { get; set; }

		protected override Xamarin.Forms.DataTemplate OnSelectTemplate(object item, Xamarin.Forms.BindableObject container)
		{
			Xamarin.Forms.DataTemplate GetMatchingTemplate()
			{
				switch (item)
				{
					case SelectListRenderer _:
						return SelectableValueTemplate;

					case AttachmentListRenderer _:
						return AttachmentTemplate;

					case RecordDataCellViewModel headerColumn:
						if (headerColumn.Header.Type == RecordColumnHeaderType.RelatedTrait || 
						    headerColumn.Header.Type == RecordColumnHeaderType.Trait)
						{
							if (headerColumn.ViewModel != null)
							{
								var tt = headerColumn;
								switch (tt.ViewModel)
								{
									case SelectListRenderer _:
										return SelectableValueTemplate;
									case AttachmentListRenderer at:
										// An attachment list with no thumbnails leaves the switch
										// and gets DefaultTemplate.
										if (at.Attachments.Count > 0)
										{
											var attachments = at.Attachments;
											if (attachments != null &&
											    attachments.Any(a => a.HasThumbnail))
											{
												return AttachmentTemplate;
											}
										}
										break;
								}
							}
						}

						return DefaultTemplate;

					default:
						return DefaultTemplate;
				}
			}
			// A match may be null when its property is unset; then DefaultTemplate is used, and if
			// that is unset too, a template is built from the item's runtime type.
			return GetMatchingTemplate() ?? DefaultTemplate ?? new Xamarin.Forms.DataTemplate(item.GetType());
		}
	}
}
