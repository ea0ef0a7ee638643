using System.Windows.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues.Editors;
using RecordTypeTrait = Galsanex.Storage.Model.RecordTypeTrait;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// Placeholder editor shown when no trait is selected while editing a record; it takes no data
    /// entry and is never required or hidden.
    /// </summary>
    public class NoSelectionTrait : MenuItem, IRecordValueEditor
    {
        /// <summary>
        /// Create a new no selection trait
        /// </summary>
        public NoSelectionTrait(EditRecordViewModel parent) : base(default(Action<MenuItem>), string.Empty)
        {
            // Parent has to be assigned first, because the logger override and the data editor
            // created below both go through it.
            Parent = parent;
            OverrideLogger(Parent.Logger);
            // The placeholder trait has an empty name, and the type name is passed as its last
            // argument, so it never matches a real trait.
            Trait = new Trait("", default, null, null, nameof(NoSelectionTrait));
            // This must run last, because the editor's base constructor reads Trait and Logger
            // from this object, and both are set just above.
            TraitData = new NoSelectionTraitDataEditor(this);
        }

        /// <summary>
        /// Edit record view model
        /// </summary>
        public EditRecordViewModel Parent { get; }

        /// <summary>
        /// Command to move to next trait
        /// </summary>
        public ICommand NextCommand => Parent.NextCommand;

        /// <summary>
        /// Command to move to previous trait
        /// </summary>
        public ICommand PreviousCommand => Parent.PreviousCommand;

        /// <summary>
        /// Record Editor for entire record
        /// </summary>
        public IRecordEditor RecordEditor { get; set; }

        /// <summary>
        /// Application
        /// </summary>
        public IApplication App => Parent.App;

        /// <summary>
        /// App settings
        /// </summary>
        public IAppSettings AppSettings => Parent.AppSettings;

        /// <summary>
        /// Project storage service
        /// </summary>
        public IProjectStorage Storage => Parent.Storage;

        /// <summary>
        /// Services container
        /// </summary>
        public Mvvm.Core.IAppServiceContainer Services => null;

        /// <summary>
        /// "Empty" trait type
        /// </summary>
        public RecordTypeTrait RecordTypeTrait => null;

        /// <summary>
        /// Mutable record that is edited.
        /// </summary>
        public MutableRecord Record { get; set; }

        /// <summary>
        /// Actual trait being represented by viewmodel (if any)
        /// </summary>
        public Trait Trait { get; }

        /// <summary>
        /// Exposes the logger taken from the parent through the interface, so editor log entries go
        /// to the record screen's logger.
        /// </summary>
        Microsoft.Extensions.Logging.ILogger IRecordValueEditor.Logger => Logger;

        /// <summary>
        /// Trait data
        /// </summary>
        public TraitDataEditor TraitData { get; }

        /// <summary>
        /// This is no data
        /// </summary>
        public bool SupportsDataEntry => false;

        /// <summary>
        /// No data description
        /// </summary>
        public bool LoadDisplayTextOnly => true;

        /// <summary>
        /// Specifies ID of value being edited.
        /// </summary>
        public RecordTypeTrait Key { get; set; }

        /// <summary>
        /// This is required?
        /// </summary>
        public bool Required => false;

        /// <summary>
        /// The description is never shown, so FieldDescription below is only returned to callers
        /// and never displayed here.
        /// </summary>
        public bool ShowDescription => false;

        public string FieldDescription => Description;

        /// <summary>
        /// The placeholder never loads anything, so the screen never shows a busy state for it.
        /// </summary>
        public bool IsLoading => false;
        
        public bool IsConditionallyHidden => false;

        /// <summary>
        /// Force a reload of all details.
        /// </summary>
        public void Invalidate()
        {
            // Intentionally a no-op.
        }
    }
}
