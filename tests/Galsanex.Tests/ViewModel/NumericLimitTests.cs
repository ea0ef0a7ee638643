/*
 * Exercises the field designer's option controls for number, decimal and text fields. Each control
 * is built over a minimal ITraitConfiguration stub that wraps a MutableTrait, a record type trait
 * made from the trait's immutable copy, a record type and a DataStorage shared by the test. The
 * constructor switches to the invariant culture so typed numbers parse the same on any machine,
 * and Dispose puts back the culture that was in effect before. MaxControl builds a number field
 * with a saved maximum and registers the control with the stub.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Template;
using Galsanex.Tests.Storage;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// A field's options on the field designer: a number field's optional limit, as typed into its entry, and its
    /// custom keys, and a text field's saved default.
    /// </summary>
    public sealed class NumericLimitTests : System.IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the culture from
        /// before the switch to invariant.
        /// </summary>
        private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
        private readonly TempProject _temp = new();
        private readonly DataStorage _storage;

        public NumericLimitTests()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The storage is given the temporary project's logger, so the project is created
            // first.
            _storage = new DataStorage(_temp.Logger);
        }

        /// <summary>
        /// Disposal runs in reverse order of creation: culture, then storage, then the temporary
        /// project.
        /// </summary>
        public void Dispose()
        {
            CultureInfo.CurrentCulture = _culture;
            _storage.Dispose();
            _temp.Dispose();
        }

        [Fact]
        public void Clearing_a_saved_maximum_leaves_no_maximum_and_no_error()
        {
            var max = MaxControl(10);

            // An empty entry means no maximum rather than a format error, and it differs from the
            // saved 10, so HasChanges turns true.
            max.StringValue = "";

            Assert.Null(max.Value);
            Assert.True(max.IsValid);
            Assert.True(max.HasChanges);
        }

        [Fact]
        public void Retyping_the_saved_maximum_after_a_typo_clears_the_format_error()
        {
            var max = MaxControl(10);

            // "1x" does not parse as a number, which makes the control invalid before the retype.
            max.StringValue = "1x";
            Assert.False(max.IsValid);
            // Typing back the saved value must clear ErrorMessage as well as IsValid, not just the
            // change flag.
            max.StringValue = "10";

            Assert.True(max.IsValid);
            Assert.Null(max.ErrorMessage);
        }

        [Fact]
        public void A_decimal_field_s_saved_precision_opens_in_its_entry()
        {
            var trait = new MutableTrait("Depth", DataType.Decimal)
            {
                MetaData = new TraitMetaData { DecimalMetaData = new DecimalTraitMetaData { Precision = 2 } },
            };
            var form = new RecordType("Tree", 3, "#00FF00");
            var field = new Field(trait, new MutableRecordTypeTrait(form, trait.ToImmutableObject()), form, _storage);

            // The control reads the saved Precision of 2 when built; nothing is edited, so
            // HasChanges stays false.
            var precision = new DecimalMetaDataControl(NumericMetaDataBase.MetaType.Precision, field);

            Assert.Equal(2, precision.Value);
            Assert.Equal("Precision", precision.Header);
            Assert.False(precision.HasChanges);
        }

        [Fact]
        public void A_text_field_whose_saved_default_is_auto_sequenced_opens_its_default_options_with_the_sequence_on()
        {
            var trait = new MutableTrait("Tag", DataType.String)
            {
                MetaData = new TraitMetaData { DefaultValue = new DefaultValueMetaData { AutoSequence = true, DefaultValue = "T-" } },
            };
            var form = new RecordType("Tree", 3, "#00FF00");
            var field = new Field(trait, new MutableRecordTypeTrait(form, trait.ToImmutableObject()), form, _storage);

            // Load returns a nullable collection; for this text field it must hold exactly one
            // control, and that control must be the default value options.
            var options = Assert.IsType<DefaultValueMetaDataOptions>(Assert.Single(EditControlViewModel.Load(field)!));

            Assert.True(options.UseSequenceNumber);
            Assert.Equal("T-", options.DefaultValue);
            Assert.False(options.HasChanges);
        }

        [Fact]
        public async Task A_custom_key_s_text_edited_in_its_dialog_closed_without_OK_is_not_saved()
        {
            var trait = new MutableTrait("Count", DataType.Number) { MetaData = new TraitMetaData { CustomKeys = [new CustomKey("A")] } };
            var form = new RecordType("Tree", 3, "#00FF00");
            var keys = new CustomKeysConfigurationControl(new Field(trait, new MutableRecordTypeTrait(form, trait.ToImmutableObject()), form, _storage));

            // The key's text is blanked and then committed, yet the trait is expected to keep "A".
            keys.CustomKeys[0].KeyValue = "";
            await keys.CommitChanges();

            Assert.Equal("A", Assert.Single(trait.MetaData!.CustomKeys!).DisplayKey);
        }

        /// <summary>
        /// Adding the control to the stub's list makes it visible through
        /// ITraitConfiguration.EditControls.
        /// </summary>
        private NumericMetaDataControl MaxControl(long saved)
        {
            var trait = new MutableTrait("Count", DataType.Number)
            {
                MetaData = new TraitMetaData { NumericMetaData = new NumericTraitMetaData { MaxValue = saved } },
            };
            var form = new RecordType("Tree", 3, "#00FF00");
            var field = new Field(trait, new MutableRecordTypeTrait(form, trait.ToImmutableObject()), form, _storage);
            var max = new NumericMetaDataControl(NumericMetaDataBase.MetaType.Max, field);
            field.EditControls.Add(max);
            return max;
        }

        /// <summary>
        /// Stub configuration: its PropertyChanged accessors discard every handler, App is null,
        /// IsValid is always true, and the command and prompt methods do nothing.
        /// </summary>
        private sealed class Field(MutableTrait trait, MutableRecordTypeTrait recordTypeTrait, RecordType recordType, ITemplateStorage storage)
            : ITraitConfiguration
        {
            public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }
            public MutableTrait Trait => trait;
            public MutableRecordTypeTrait RecordTypeTrait => recordTypeTrait;
            public RecordType RecordType => recordType;
            public List<EditControlViewModel> EditControls { get; } = [];
            /// <summary>
            /// The explicit member returns the same list as an IEnumerable, so tests can Add
            /// controls while interface callers only enumerate them.
            /// </summary>
            IEnumerable<EditControlViewModel> ITraitConfiguration.EditControls => EditControls;
            public ITemplateStorage Storage => storage;
            public IApplication App => null!;
            /// <summary>
            /// Copied from the trait once at construction; later changes to either side are not
            /// mirrored.
            /// </summary>
            public string Name { get; set; } = trait.Name;
            public string Description { get; set; } = "";
            public string Abbreviation { get; set; } = "";
            public string ExportName { get; set; } = "";
            public bool ShowAdvancedDesignFeatures => false;
            public bool Required { get; set; }
            public void InvalidateCommands() { }
            public TraitEditMode EditMode => default;
            public bool IsSharedTrait => false;
            public IReadOnlyCollection<RecordTypeTrait> SharedRecordTypeTraits => [];
            public bool IsValid => true;
            public Task PromptUserForEditModeSaveDecision() => Task.CompletedTask;
            public Task UnshareTrait() => Task.CompletedTask;
        }
    }
}
