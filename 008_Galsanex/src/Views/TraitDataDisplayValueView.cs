/*
 * Picks how a trait value is shown. Select lists and attachment lists with thumbnails get a
 * template hosted in a DataTemplateView, and everything else gets a plain label bound to
 * DisplayValue. OnBindingContextChanged makes this choice whenever the binding context changes,
 * using templates from the selector stored in the application resources. It passes the template
 * view a context from the shared converter, so a trait cell's inner view model becomes what the
 * template binds to. IsGoodRecycleTemplateTarget repeats the same type checks to tell whether the
 * content this view already built fits a candidate value, and both follow the same rules as
 * TraitDataDisplayValueViewTemplateSelector.
 */
using System;
using System.Globalization;
using System.Linq;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views
{
	public class TraitDataDisplayValueView : ContentView
    {
		/// <summary>
		/// One converter instance shared by every view, used to turn the binding context into the
		/// template's context.
		/// </summary>
		public static TraitDataRendererContextConverter TraitDataRendererContextConverter { get; } = new TraitDataRendererContextConverter();

		DataTemplateView _dataTemplateView;
		/// <summary>
		/// Built on first access and kept afterwards, so later context changes reuse the same view
		/// and only change its template.
		/// </summary>
		public DataTemplateView DataTemplateView => _dataTemplateView ?? (_dataTemplateView = CreateDataTemplateView());

		Label _genericLabel;
		/// <summary>
		/// Built on first access and kept; it gets its data from the binding context it inherits
		/// once it is assigned as Content.
		/// </summary>
		public Label GenericValueLabel => _genericLabel ?? (_genericLabel = CreateGenericLabelView());

		public TraitDataDisplayValueViewTemplateSelector TraitDataDisplayValueTemplateSelector
		{
			get 
			{
				// Looked up again on every access; when the resource is missing or of another type
				// this returns null, and the templates read through it become null.
				if (Application.Current.Resources.TryGetValue(nameof(TraitDataDisplayValueTemplateSelector), out object obj))
				{
					if (obj is TraitDataDisplayValueViewTemplateSelector selector)
						return selector;
				}
				return null;
			}
		}

		/// <summary>
		/// Candidates of any other type return false.
		/// </summary>
		public bool IsGoodRecycleTemplateTarget(ITraitDataDisplayValue candidate)
		{
			switch (candidate)
			{
				case SelectListRenderer _:
					return _dataTemplateView != null && _dataTemplateView.ContentTemplate == TraitDataDisplayValueTemplateSelector?.SelectableValueTemplate;
				case AttachmentListRenderer _:
					return _dataTemplateView != null && _dataTemplateView.ContentTemplate == TraitDataDisplayValueTemplateSelector?.AttachmentTemplate;
				// A cell of another header type, with a null inner view model, or with an inner
				// view model of another type falls through to the label check below.
				case RecordDataCellViewModel headerColumn:
					if (headerColumn.Header.Type == RecordColumnHeaderType.RelatedTrait || 
					    headerColumn.Header.Type == RecordColumnHeaderType.Trait)
					{
						if (headerColumn.ViewModel != null)
						{
							var trait = headerColumn;
							switch (trait.ViewModel)
							{
								case SelectListRenderer _:
									return _dataTemplateView != null && _dataTemplateView.ContentTemplate == TraitDataDisplayValueTemplateSelector?.SelectableValueTemplate;
								case AttachmentListRenderer attachment:
									// An attachment list with no thumbnail leaves the inner switch
									// and lands on the label check, which matches the label
									// fallback in OnBindingContextChanged.
									if (attachment.Attachments.Count > 0)
									{
										var attachments = attachment.Attachments;
										if (attachments != null &&
										    attachments.Any(a => a.HasThumbnail))
										{
											return _dataTemplateView != null && _dataTemplateView.ContentTemplate == TraitDataDisplayValueTemplateSelector?.AttachmentTemplate;
										}
									}
									break;
							}
						}
					}
					// Checks only that the label has been created, not that it is the current
					// Content.
					return _genericLabel != null;
			}
			return false;
		}

		protected override void OnBindingContextChanged()
        {
            // Swaps in the template first, then gives the template view its context.
            void ApplyDataTemplate(DataTemplate template)
            {
                var dtv = DataTemplateView;
                dtv.ContentTemplate = template;
                Content = DataTemplateView;

                // For a Trait or RelatedTrait cell with an inner view model, the context is that
                // inner view model; any other value is passed through unchanged.
                var context = TraitDataRendererContextConverter.Convert(BindingContext, typeof(DataTemplateView), null, CultureInfo.CurrentUICulture);

                if (dtv.BindingContext != context)
                    dtv.BindingContext = context;
                if (dtv.ContentSource != context)
                    dtv.ContentSource = context;
            }

            void ApplyAttachmentRendererTemplate()
                => ApplyDataTemplate(TraitDataDisplayValueTemplateSelector?.AttachmentTemplate);

            void ApplySelectableValueTemplate()
                => ApplyDataTemplate(TraitDataDisplayValueTemplateSelector?.SelectableValueTemplate);

            // Example: a Trait cell whose inner view model is a SelectListRenderer gets the
            // selectable template bound to that renderer, while the same cell with another header
            // type gets the label.
            base.OnBindingContextChanged();

            switch (BindingContext)
            {
                case SelectListRenderer selectListRenderer:
                    ApplySelectableValueTemplate();
                    break;
                case AttachmentListRenderer at:
                    ApplyAttachmentRendererTemplate();
                    break;
                case RecordDataCellViewModel headerColumn:
                    if (headerColumn.Header.Type == RecordColumnHeaderType.RelatedTrait || 
					    headerColumn.Header.Type == RecordColumnHeaderType.Trait)
                    {
                        if (headerColumn.ViewModel != null)
                        {
							var trait = headerColumn;
							switch (trait.ViewModel)
                            {
                                case SelectListRenderer selectable:
									ApplySelectableValueTemplate();
                                    break;
                                case AttachmentListRenderer attachment:
                                    if (attachment.Attachments.Count > 0)
                                    {
                                        var attachments = attachment.Attachments;
                                        if (attachments != null &&
                                            attachments.Any(a => a.HasThumbnail))
                                        {
											ApplyAttachmentRendererTemplate();
											break;
                                        }
                                    }
                                    Content = GenericValueLabel;
									break;
                                default:
                                    Content = GenericValueLabel;
                                    break;
                            }
                            // Leaves the outer switch so the label assignment below does not
                            // overwrite the content just chosen.
                            break;
                        }
                    }
                    // Reached for other header types or when the inner view model is null.
                    Content = GenericValueLabel;
                    break;
                default:
                    // For an unrecognised context, the existing content is kept; the label is set
                    // only when there is no content yet and the context is not null.
                    if (Content == null && BindingContext != null)
                        Content = GenericValueLabel;
                    break;
            }
        }

        static DataTemplateView CreateDataTemplateView()
            => new DataTemplateView();

		/// <summary>
		/// The label copies this view's HorizontalOptions as they are at creation, and long text
		/// stops at 12 lines with a trailing ellipsis.
		/// </summary>
		Label CreateGenericLabelView()
        {
            var label = new Label {
                HorizontalOptions = HorizontalOptions,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 12,
            };
            // The font family is set on iOS only; other platforms keep the default.
            if (Device.RuntimePlatform == Device.iOS)
                label.FontFamily = ".SFUIText-Light";
            label.SetBinding(Label.TextProperty, "DisplayValue");
            return label;
        }

	}
}
