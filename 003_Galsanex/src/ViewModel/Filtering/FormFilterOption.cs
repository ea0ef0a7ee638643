/*
 * Represents one record type as a selectable node in a filter tree, showing how many records of
 * that type exist and hiding itself when that count is zero. The static factory either returns a
 * NestedFormFilterOption or builds a plain option that counts its records and then subscribes to
 * storage change events, which Dispose removes again. Children are fetched lazily on click, on
 * toggle, on first self-selection or when a descendant type is targeted. A type with child types
 * gets child options of the same kind plus one trait filter group, while a type without them lists
 * its trait filter options directly. Trait filter changes push this node to the null selection
 * state, and GetFormFilters and GetAppliedTraitFilters walk the tree to collect the current
 * filter.
 */
using Humanizer;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.Filtering
{
	public class FormFilterOption : CascadingSelectionItem, IFormFilterGroup
	{
		/// <summary>
		/// When relatedParent is given, a NestedFormFilterOption is returned without running
		/// Initialize here, and initialSelectionState is not passed to it. Otherwise the option is
		/// constructed and initialized, so its record count is known before it is returned, unless
		/// a bulk operation is running.
		/// </summary>
		public static async Task<FormFilterOption> Create( RecordType recordType, IDataStorage storage, AllRecordTypesFilterOption root, bool? initialSelectionState = null, TraitFilterOption relatedParent = null )
		{
			if ( relatedParent != null )
			{
				return new NestedFormFilterOption( recordType, storage, root, relatedParent );
			}
			else
			{
				var option = new FormFilterOption( recordType, storage, root, initialSelectionState );
				await option.Initialize().ConfigureAwait( true );
				return option;
			}
		}

		/// <summary>
		/// Set at the very start of FetchChildren, so toggling or self-selection fetch only once
		/// even while that fetch is still running; Click checks whether Children is null instead.
		/// </summary>
		private bool _fetchedChildren;
		/// <summary>
		/// Only created when the record type has child types. IsExplicitSelection uses its presence
		/// to decide whether a fully selected set of sibling types counts as explicit.
		/// </summary>
		private TraitFilterGroup _traitFilterGroup;
		/// <summary>
		/// Only filled when the record type has no child types.
		/// </summary>
		private List<TraitFilterOption> _traitFilterOptions;

		protected FormFilterOption( RecordType recordType, IDataStorage storage, AllRecordTypesFilterOption root, bool? initialSelectionState = null ) : base( root.Host, recordType.Name, ReservedForms.GetIcon( recordType ), recordType.Color, initialSelectionState )
		{
			Storage = storage;
			Root = root;
			RecordType = recordType;
			IsSelectable = true;
			Color = recordType.Color;
			IsGroup = true; //every child option could also have children
		}

		/// <summary>
		/// Removes the two handlers Initialize attached; without this, storage events would keep
		/// reaching a disposed option.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				Storage.DataChanged -= OnStorageDataChanged;
				Storage.BulkOperationCompleted -= OnBulkOperationCompleted;
			}

			base.Dispose( disposing );
		}

		/// <summary>
		/// The first count is skipped during a bulk operation because OnBulkOperationCompleted
		/// recounts when that operation ends. Handlers are attached only after the first count.
		/// </summary>
		private async Task Initialize()
		{
			if ( Storage.IsBulkOperationStarted == false )
			{
				await InvalidateRecordCountAndVisibility();
			}

			Storage.DataChanged += OnStorageDataChanged;
			Storage.BulkOperationCompleted += OnBulkOperationCompleted;
		}

		private void OnBulkOperationCompleted( object sender, SimpleAsyncEventArgs e )
		{
			// The recount is registered as a handling task rather than run here, so the raiser of
			// the event can await it.
			e.AddHandlingTask( InvalidateRecordCountAndVisibility );
		}

		/// <summary>
		/// Builds a count-only query for this record type, narrowed to the host's origin record id
		/// when the host is a filter options view model with one. The count is read from the query
		/// metadata after SearchRecords. For example, a count of 0 hides the option and its count,
		/// and 12 shows both. On failure the count becomes null and stops showing, but IsVisible
		/// keeps its previous value.
		/// </summary>
		private async Task InvalidateRecordCountAndVisibility()
		{
			RecordQuery query = new RecordQuery
			{
				RecordTypeFilters = new[] { RecordType.Id },
				QueryMetaData = new QueryMetaData { CountOnly = true }
			};

			if ( Host is IFilterOptionsViewModel filterOptionVm && filterOptionVm.OriginRecordFilter != null )
			{
				// The with expression makes a shallow copy, so the copy still shares the
				// QueryMetaData object whose Count is read after the search.
				query = query with { RecordId = filterOptionVm.OriginRecordFilter.Id };
			}

			try
			{
				await Storage.SearchRecords( query ).ConfigureAwait( true );
				RecordCount = query.QueryMetaData.Count;
				IsVisible = ShowRecordCount = RecordCount != 0;
			}
			catch ( Exception e )
			{
				Logger.Error( "Failed to determine record count for record type", e );
				RecordCount = null;
				ShowRecordCount = false;
			}
		}

		/// <summary>
		/// Events raised during a bulk operation and events that do not involve records are
		/// ignored. An event without data objects, or any add, causes one recount through the
		/// event's handling tasks. For other change types, each changed record is checked with
		/// IsDescendent against this record type, and every matching record triggers its own
		/// awaited recount, so three matching records cause three count queries.
		/// </summary>
		private async void OnStorageDataChanged( object sender, DataObjectChangedEventArgs e )
		{
			if ( Storage.IsBulkOperationStarted )
				return;

			if ( !e.ChangedTypesInclude<Record>() )
				return;

			if ( !e.DataObjects.Any() )
			{
				e.AddHandlingTask( InvalidateRecordCountAndVisibility );
				return;
			}

			// For adds, the whole count is recomputed once.
			if ( e.ChangeType == ChangeType.Add )
			{
				e.AddHandlingTask( InvalidateRecordCountAndVisibility );
				return;
			}

			foreach ( Record record in e.DataObjects.OfType<Record>() )
			{
				bool isDescendent = await Storage.IsDescendent( record, RecordType.Id ).ConfigureAwait( true );
				if ( isDescendent == false )
					continue;

				await InvalidateRecordCountAndVisibility().ConfigureAwait( true );
			}
		}

		public IDataStorage Storage { get; }

		public AllRecordTypesFilterOption Root { get; }
		public ICollection<RecordTypeTrait> FormTraits { get; private set; }

		public override bool IsExplicitSelection
		{
			get
			{
				// With a null selection, the option is explicit when any selected applied trait
				// filter belongs to this same record type.
				if ( IsSelected == null )
				{
					//form filter selection state
					IList<AppliedTraitFilterOption> formFilters = GetAppliedTraitFilters();

					if ( formFilters != null && formFilters.Count > 0 )
					{
						if ( formFilters.Any( f => f.IsSelected.GetValueOrDefault() == true && f.RecordType == RecordType ) )
							return true;
					}
				}
				else if ( IsSelected.GetValueOrDefault() == true )
				{
					// When fully selected and the parent has a trait filter group, the option is
					// not explicit if every sibling form option is selected too, since the
					// parent's selection then covers it.
					if ( Parent is FormFilterOption parentOption &&
						parentOption._traitFilterGroup != null ) //if there is no trait filter group, then children types are explicitly selected
					{
						var parentIsSelected = parentOption.Children.OfType<FormFilterOption>().All( c => c.IsSelected.GetValueOrDefault() == true );
						if ( parentIsSelected ) //if all the parent's descendents are selected, then we can't explicitly select the descendent because there are no parameters specified on the type filter
							return false;
					}
				}

				return base.IsExplicitSelection;
			}
		}

		/// <summary>
		/// Options from the trait filter group come first, followed by trait options that are
		/// direct children.
		/// </summary>
		public IEnumerable<TraitFilterOption> TraitFilterOptions => _traitFilterGroup?.FilterOptions != null ? _traitFilterGroup.FilterOptions.Concat( Children.OfType<TraitFilterOption>() ) : Children.OfType<TraitFilterOption>();

		/// <summary>
		/// True when the root option is selected, or when this option is selected but not
		/// explicitly.
		/// </summary>
		public bool IsImplicitlySelected => Root?.IsSelected == true ? true : IsSelected.GetValueOrDefault() == true && IsExplicitSelection == false ? true : false;

		public RecordType RecordType { get; }

		IEnumerable<IEditableTraitFilter> IFormFilterGroup.TraitFilterOptions => TraitFilterOptions;

		IList<IAppliedTraitFilter> IFormFilterGroup.GetAppliedTraitFilters() => GetAppliedTraitFilters().Cast<IAppliedTraitFilter>().ToArray();

		protected internal override async Task SetIsSelected( bool? value, SelectionChangeSource source, CascadingSelectionItem originator )
		{
			// When an already selected root cascades true down to this option, the option is set
			// to false instead, and only if it is not false already, so selecting every record
			// type clears individual type selections. Every other call is passed on unchanged.
			if ( source == SelectionChangeSource.Parent && originator == Root && Root.IsSelected == true && value == true ) //this logic should only be seen when the user toggles the selection of the tool and does not directly affect the form filter selection
			{
				if ( IsSelected != false )
					await base.SetIsSelected( false, SelectionChangeSource.Parent, originator ).ConfigureAwait( false ); //make sure there is a full deselect while running the all record types filter logic
			}
			else
			{
				await base.SetIsSelected( value, source, originator ).ConfigureAwait( false );
			}
		}

		protected override async Task Click()
		{
			// Children are fetched before the base click handling when none exist yet.
			if ( Children == null )
			{
				await FetchChildren().ConfigureAwaitFalse();
			}

			await base.Click().ConfigureAwaitFalse();
		}

		protected override async Task OnIsToggledChanged()
		{
			if ( IsToggled )
			{
				if ( _fetchedChildren == false )
				{
					await FetchChildren().ConfigureAwaitFalse();
				}

				// Requires the root to exist and be deselected; with no root, a deselected option
				// stays deselected when toggled open.
				if ( IsSelected == false && Root?.IsSelected == false ) //if this option was deselected but the all record types filter isn't selected, then select it
				{
					IsSelected = true;
				}
			}

			await base.OnIsToggledChanged().ConfigureAwaitFalse();
		}

		//don't cascade a selection to traits
		protected override async Task OnCascadeChildSelectionState( bool value, CascadingSelectionItem originator, CascadingSelectionItem child )
		{
			// Deselection still cascades to trait children; only a true value is dropped for them.
			if ( child is TraitFilterOption )
			{
				if ( value == true )
					return;
			}

			await base.OnCascadeChildSelectionState( value, originator, child ).ConfigureAwait( false );
		}

		/// <summary>
		/// Loads every trait of the record type, keeps the full list for FormTraits, and creates
		/// filter options one at a time, in storage order, for the traits that pass IsFilterable.
		/// </summary>
		protected internal async Task<(List<RecordTypeTrait>, List<TraitFilterOption>)> CreateTraitFilterOptions()
		{
			var formTraits = (await Storage.GetRecordTypeTraits( RecordType ).ConfigureAwait( true )).ToList();

			var filterOptions = new List<TraitFilterOption>();
			foreach ( RecordTypeTrait trait in formTraits.Where( IsFilterable ) )
			{
				var option = await TraitFilterOption.Create( this, trait, Storage ).ConfigureAwait( true );
				filterOptions.Add( option );
			}

			return (formTraits, filterOptions);
		}

		/// <summary>
		/// Rejects geospatial traits whose ValueType is 3, the form condition trait and hidden
		/// traits; a missing ValueType counts as 0.
		/// </summary>
		private static bool IsFilterable( RecordTypeTrait t )
		{
			if ( t.Trait.DataType == DataType.GeoSpatial && t.Trait.ValueType.GetValueOrDefault() == 3 )
				return false;

			if ( ReservedTraits.IsFormCondition( t ) )
				return false; //this is always a calculated trait that we can't filter on

			if ( t.Hidden )
				return false;

			return true;
		}

		/// <summary>
		/// Every call builds a new collection that replaces the previous children, and IsBusy is
		/// restored to the value it had before the call.
		/// </summary>
		protected internal async Task<ObservableCollection<CascadingSelectionItem>> FetchChildren()
		{
			_fetchedChildren = true;

			bool wasBusy = IsBusy;
			IsBusy = true;

			Logger.Debug( Children?.Count > 0 ? $"'{Text}' had already fetched {Children.Count} previously. Re-fetching children" : $"Fetching children for filter option '{Text}'" );

			// Child types are then sorted by name, ignoring case, under the current culture.
			List<RecordType> childTypes = (await Storage.GetChildForms( RecordType ).ConfigureAwait( true )).ToList();

			//sort them
			childTypes.Sort( ( f1, f2 ) => string.Compare( f1.Name, f2.Name, StringComparison.CurrentCultureIgnoreCase ) );

			ObservableCollection<CascadingSelectionItem> children = new ObservableCollection<CascadingSelectionItem>();

			if ( childTypes.Count > 0 ) //if it is a group with children, then:
			{
				IsGroup = true;
				foreach ( RecordType childForm in childTypes )
					children.Add( await CreateRecordTypeGroupChild( childForm ).ConfigureAwait( true ) );
			}

			// Each child type adds exactly one option, so this branch runs only when the record
			// type has no child types, and FormTraits is set only here.
			if ( children.Count == 0 ) //add trait filter options
			{
				(List<RecordTypeTrait> formTraits, List<TraitFilterOption> filterOptions) = await CreateTraitFilterOptions().ConfigureAwait( true );
				FormTraits = formTraits;
				_traitFilterOptions = filterOptions;
				if ( _traitFilterOptions != null )
					children.AddRange( _traitFilterOptions );
			}
			else //add group of trait filter options
			{
				// The group is appended after the child type options and loads its own children.
				_traitFilterGroup = new TraitFilterGroup( this );
				children.Add( _traitFilterGroup );
				await _traitFilterGroup.LoadChildren().ConfigureAwait( true );
			}

			await SetChildren( children );
			IsBusy = wasBusy;
			return children;
		}

		protected virtual async Task<FormFilterOption> CreateRecordTypeGroupChild( RecordType child )
		{
			// Child options are created without an initial selection state or a related parent, so
			// each is a plain, initialized option.
			FormFilterOption childOption = await Create( child, Storage, Root ).ConfigureAwait( true );
			return childOption;
		}

		protected override async Task HandleChildIsSelectedChanged( object sender, SelectionChangedEventArgs e )
		{
			// If this option is selected, one active trait filter belongs to the sender and the
			// root is selected, the ancestors go to null and everything under the root is
			// deselected except the originator, the sender, this option and its ancestors. With
			// any active filters, this option then becomes null. A deselected option becomes null
			// once any filter is active. A null option with no active filters and an old value
			// other than false is selected again.
			if ( sender is IFormFieldFilter filter ) //the sender can be a form field filter
			{
				List<AppliedTraitFilterOption> formFilterSelections = GetAppliedTraitFilters().Where( f => f.IsExplicitSelection || f.IsSelected.GetValueOrDefault() ).ToList();

				if ( IsSelected == true )
				{
					if ( formFilterSelections.Count > 0 )
					{
						if ( formFilterSelections.Count == 1 && formFilterSelections[ 0 ].ParentTraitOption == filter && Root?.IsSelected == true )
						{
							Logger.Info( $"Hiding all record types to filter on {Text} - {filter.Text}" );

							List<CascadingSelectionItem> itemsToExclude = new List<CascadingSelectionItem> { e.Originator };

							if ( e.Originator != filter )
								itemsToExclude.Add( filter );

							// Walks from this option up to the top of the tree; only the ancestors
							// are set to null, but every node visited is kept out of the
							// deselection.
							for ( CascadingSelectionItem item = this; item != null; item = item.Parent )
							{
								if ( item != this )
									await item.SetIsSelected( null, SelectionChangeSource.Child, e.Originator ?? this ).ConfigureAwait( true );

								itemsToExclude.Add( item );
							}

							await Root.DeselectAllExcept( itemsToExclude ).ConfigureAwait( true );
						}

						Logger.Debug( $"Setting {Text} to null selection because field filter {filter.Text} changed" );
						await SetIsSelected( null, SelectionChangeSource.Child, e.Originator ).ConfigureAwait( true );
					}
				}
				else if ( IsSelected == false )
				{
					if ( formFilterSelections.Count > 0 ) //if the core node isn't selected and a trait filer changes
					{
						await SetIsSelected( null, SelectionChangeSource.Child, e.Originator ).ConfigureAwait( true );
					}
					//if there are no trait filters, then don't do anything
				}
				else if ( formFilterSelections.Count == 0 && e.OldValue != false )
				{
					bool isNotSelectAll = Children.OfType<FormFilterOption>().Any() == false &&
						Children.OfType<FormFilterOption>().All( f => f.IsSelected.GetValueOrDefault() );
					if ( isNotSelectAll )
					{
						await SetIsSelected( true, SelectionChangeSource.Child, e.Originator ).ConfigureAwait( true );
					}
					else
					{
						await SetIsSelected( true, SelectionChangeSource.Child, e.Originator ).ConfigureAwait( true );
					}
				}
			}
			else
			{
				await base.HandleChildIsSelectedChanged( sender, e ).ConfigureAwaitFalse();
			}
		}

		protected override async Task OnIsSelectedChanged( bool? previous, bool? value, SelectionChangeSource source, CascadingSelectionItem originator )
		{
			await base.OnIsSelectedChanged( previous, value, source, originator ).ConfigureAwaitFalse();

			// Children are fetched on the first selection made by the option itself, after the
			// base handler has run.
			if ( value == true && source == SelectionChangeSource.Self && _fetchedChildren == false )
			{
				await FetchChildren();
			}
		}

		/// <summary>
		/// Depth first, with each type listed before its descendants; options whose children were
		/// never fetched add only themselves.
		/// </summary>
		public IEnumerable<RecordType> GetFormFilters()
		{
			List<RecordType> formFilters = new List<RecordType>();

			if ( IsSelected == true || IsExplicitSelection == true )
				formFilters.Add( RecordType );

			if ( Children != null )
			{
				foreach ( FormFilterOption childFilterOption in Children.OfType<FormFilterOption>() )
				{
					formFilters.AddRange( childFilterOption.GetFormFilters() );
				}
			}

			return formFilters;
		}

		/// <summary>
		/// Returns true once the target type is found and set in this subtree. A non-descendant
		/// type returns false without fetching anything, and children are fetched when they are
		/// missing or empty. The search stops at the first child that succeeds.
		/// </summary>
		public async Task<bool> SetFormFilter( RecordType recordType, bool? selectionState )
		{
			if ( RecordType == recordType )
			{
				await SetIsSelected( selectionState, SelectionChangeSource.External, this ).ConfigureAwait( true );
				return true;
			}
			else
			{
				var isDescendent = await Storage.IsDescendent( recordType, RecordType.Id ).ConfigureAwait( true );
				if ( isDescendent == false )
				{
					return false;
				}

				var children = Children;
				if ( children == null || children.Count == 0 ) //the children haven't been fetched yet
				{
					var result = await FetchChildren().ConfigureAwait( true );
					children = result;
				}

				foreach ( FormFilterOption childFilterOption in children.OfType<FormFilterOption>() )
				{
					var result = await childFilterOption.SetFormFilter( recordType, selectionState ).ConfigureAwait( true );
					if ( result == true )
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Flattens the direct children into one list: trait options and trait filter groups can
		/// each add several filters, and applied trait filter options are added as they are.
		/// Without children the list is empty.
		/// </summary>
		public IList<AppliedTraitFilterOption> GetAppliedTraitFilters()
		{
			List<AppliedTraitFilterOption> formFilters = new List<AppliedTraitFilterOption>();

			if ( Children == null )
				return formFilters;
			else
			{
				foreach ( CascadingSelectionItem trait in Children )
				{
					if ( trait is TraitFilterOption traitTypeFilters )
					{
						formFilters.AddRange( traitTypeFilters.GetTraitFilters() ); //relationships with multiple filters will return multiple
					}
					else if ( trait is AppliedTraitFilterOption appliedTraitFilter )
					{
						formFilters.Add( appliedTraitFilter );
					}
					else if ( trait is TraitFilterGroup groupTraitFilters )
					{
						formFilters.AddRange( groupTraitFilters.GetTraitFilters() ); //relationships with multiple filters will return multiple
					}
				}
			}

			return formFilters;
		}
	}
}
