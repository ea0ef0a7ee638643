/*
 * Shows a link trait that holds several relationships. The constructor builds one
 * LinkTraitDataRenderer for each stored value index, and OnLoad loads them in order. The display
 * text for an index comes from the matching child, or from the stored display text when there is
 * no child at that index. Viewing details hands off to the child when there is exactly one.
 * Otherwise it opens the record details screen filtered to this trait. FetchLinks resolves each
 * index through storage on its own and leaves out links that cannot be found.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Model;
using Microsoft.Extensions.Logging;
using System.Windows.Input;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// LinkTraitData renderer for managing multiple relationships for a trait
/// </summary>
public sealed class RelationshipListRenderer : TraitDataArrayRenderer<LinkTraitData, string>
{
	public RelationshipListRenderer(
		RecordData<LinkTraitData> recordData,
		IProjectStorage storage,
		ILogger logger) : base(recordData, storage, logger)
	{
		// Children are built once, from ValuesCount at construction time, and Links is never
		// rebuilt afterwards.
		List<LinkTraitDataRenderer> linkTraitDatas = new List<LinkTraitDataRenderer>();

		for (int i = 0; i < TraitData.ValuesCount; i++)
		{
			linkTraitDatas.Add(new LinkTraitDataRenderer(RecordData, Storage, Logger, i));
		}

		Links = linkTraitDatas;
	}

	public override AppIcon TraitIcon => RelatedRecordType?.GetIcon() ?? base.TraitIcon;

	protected override async Task OnLoad()
	{
		// Each child finishes loading before the next one starts.
		foreach (LinkTraitDataRenderer link in Links)
		{
			await link.LoadAsync();
		}
	}

	public RecordType? RelatedRecordType { get; private set; }
	public IReadOnlyList<LinkTraitDataRenderer> Links { get; }

	protected override async Task OnViewDetails()
	{
		// A single relationship runs the child's own command, so it behaves like a one-link trait.
		if (Links.Count == 1)
		{
			//execute to get the same handling
			await Links[0].ViewDetailsCommand.ExecuteAsync();
			return;
		}

		//if there is more than one relationship for this trait, open the record details screen
		RecordDetailsScreenMessage message = new RecordDetailsScreenMessage(Record)
		{
			FilteredRelationships = TraitData
		};

		await message.Show();
	}

	public async Task<IReadOnlyList<Link>> FetchLinks()
	{
		List<Link> links = new List<Link>();

		for (int i = 0; i < TraitData.ValuesCount; i++)
		{
			// Missing links are skipped, so the result can be shorter than ValuesCount, and its
			// positions then no longer match the value indexes.
			Link? link = await RecordData.GetLink(i, Storage);

			if (link != null)
			{
				links.Add(link);
			}
			else
			{
				Logger.LogWarning(
					$"Failed to find link {i} for {TraitName} ({TraitData.DisplayText ?? TraitData.Id})"
				);
				Logger.LogError("Relationship referenced by LinkTraitData did not exist in the database");
			}
		}

		return links;
	}

	protected override string GetDisplayValue(string value, int index)
	{
		// When Links is null the comparison is false. With 3 links, index 3 falls through to the
		// stored display text.
		if (Links?.Count > index)
		{
			return Links[index].DisplayValue;
		}

		return GetDisplayValueFromDisplayText(index);
	}
}
