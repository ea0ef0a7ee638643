/*
 * Renders a link trait value as the record it points to, showing that record's name, icon and
 * color. On load it looks up the target record and its related record type. The TargetRecord
 * setter moves the Updated subscription from the old record to the new one, so name changes reach
 * the display. Dispose removes the last subscription. The static Create picks this renderer, or a
 * list, subsection or related-table renderer, from the trait's link value type.
 */
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;

using Microsoft.Extensions.Logging;

using System;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class LinkTraitDataRenderer : TraitDataItemRenderer<LinkTraitData, string>, IRelationshipRenderer
{
   private Record? _targetRecord;

   public LinkTraitDataRenderer(RecordData<LinkTraitData> recordData, IProjectStorage storage, ILogger logger, int index = 0)
      : base(recordData, storage, logger, index)
   { }

   protected override void Dispose(bool disposing)
   {
      // Only the managed dispose path unsubscribes, and only the current target still holds the
      // handler.
      if (disposing && TargetRecord is not null)
      {
         TargetRecord.Updated -= OnTargetRecordUpdated;
      }
      base.Dispose(disposing);
   }

   public override string? DisplayValue => TargetRecord?.Name ?? base.DisplayValue;

   public override bool HasIcon => true;

   /// <summary>
   /// The icon prefers the related record type's icon, then the target record's icon, then the base
   /// icon.
   /// </summary>
   public override AppIcon TraitIcon => RelatedRecordType?.GetIcon() ?? (AppIcon?)TargetRecord?.Icon ?? base.TraitIcon;

   /// <summary>
   /// The record type's trait settings take precedence over the trait's own.
   /// </summary>
   public RelationshipMetaData? RelationshipMetaData => RecordTypeTrait.MetaData?.RelationshipMetaData ?? Trait.MetaData?.RelationshipMetaData;
   public string? RelatedRecordTypeId => RecordTypeTrait.RelatedRecordTypeId ?? Trait.RelatedRecordTypeId;
   public RecordType? RelatedRecordType { get; private set; }

   public Record? TargetRecord
   {
      get => _targetRecord;
      private set
      {
         var oldTargetRecord = _targetRecord;
         // Subscriptions change only when SetProperty reports a new value, so setting the same
         // record again adds no second handler.
         if (SetProperty(ref _targetRecord, value))
         {
            if (oldTargetRecord is not null)
            {
               oldTargetRecord.Updated -= OnTargetRecordUpdated;
            }

            OnPropertyChanged(nameof(DisplayValue));

            if (value is not null)
            {
               TraitIconColor = value.Color;
               value.Updated += OnTargetRecordUpdated;
            }
         }
      }
   }

   private void OnTargetRecordUpdated(object? sender, EventArgs e)
   {
      OnPropertyChanged(nameof(DisplayValue));
   }

   protected override async Task OnViewDetails()
   {
      if (TargetRecord is not null)
      {
         RecordDetailsScreenMessage message = new(TargetRecord);
         await message.Show();
      }
      else
      {
         await base.OnViewDetails().ConfigureAwait(false);
      }
   }

   protected override async Task OnLoad()
   {
      // Get record data
      if (TraitData.ValuesCount > Index)
      {
         // Values holds record ids; with Index 1 and two values, the second id is looked up.
         var recordId = TraitData.Values[Index];
         var record = await Storage.LookupAsync<Record>(recordId);
         TargetRecord = record;

         if (RelatedRecordTypeId != null)
         {
            RelatedRecordType = await Storage.LookupAsync<RecordType>(RelatedRecordTypeId).ConfigureAwait(false);
         }
         else
         {
            Logger.LogWarning($"Related record type was not set on the trait {Trait.Id} ({TraitName})");
            // Without a configured related type, the target record's own type is used.
            RelatedRecordType = TargetRecord?.RecordType;
         }

         // The related type's color wins over the target's color; if neither exists, the current
         // color stays.
         TraitIconColor = RelatedRecordType?.Color ?? TargetRecord?.Color ?? TraitIconColor;
      }
      else if (!TraitData.IsDisposed)
      {
         // A disposed trait logs nothing; an empty list logs a warning, while values that are too
         // few for Index log an error.
         if (TraitData.ValuesCount == 0)
         {
            Logger.LogWarning("No target record found to render " + TraitData.Id);
         }
         else
         {
            Logger.LogError("Failed to find linked record ID to render");
         }
      }
   }

   public static TraitDataRenderer<LinkTraitData>? Create(RecordData<LinkTraitData> recordData, IProjectStorage storage, ILogger logger)
   {
      // A missing value type counts as Default; any type not listed returns null.
      var linkType = (LinkValueTypes?)recordData.Trait.ValueType;
      switch (linkType)
      {
         case null:
         case LinkValueTypes.Default:
            return new LinkTraitDataRenderer(recordData, storage, logger);
         case LinkValueTypes.List:
            return new RelationshipListRenderer(recordData, storage, logger);
         case LinkValueTypes.Subsection:
            return new SubsectionTraitDataRenderer(recordData, storage, logger);
         case LinkValueTypes.RelatedTable:
            return new RelatedTableTraitDataRenderer(recordData, storage, logger);
      }

      return null;
   }

   ILogger ITraitDataRenderer.Logger => Logger;
}
