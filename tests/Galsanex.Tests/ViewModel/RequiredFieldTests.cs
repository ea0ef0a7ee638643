/*
 * Builds NumberTraitDataEditor instances for a Depth number field, required or not, and checks
 * CanSave together with the reason it returns through its out parameter. The static Editor helper
 * is also used by NumPadKeyTests to get an editor with custom trait metadata.
 */
using System.Collections.Generic;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// A record is saved only when each field editor allows it: a required field needs a value and
    /// any value must be valid.
    /// </summary>
    public class RequiredFieldTests
    {
        /// <summary>
        /// Required is set both in the record type trait's metadata and on the host, so the two
        /// always agree.
        /// </summary>
        internal static NumberTraitDataEditor Editor(bool required, TraitMetaData? metaData = null)
        {
            var trait = new Trait("Depth", DataType.Number) { MetaData = metaData };
            var field = new RecordTypeTrait(new RecordType("Wells", 3, "#00FF00"), trait) { MetaData = new RecordTypeTraitMetaData { Required = required } };
            var host = Fake<IRecordValueEditor>.Create(new Dictionary<string, object>
            {
                [nameof(IRecordValueEditor.Required)] = required,
                [nameof(IRecordValueEditor.RecordTypeTrait)] = field,
                [nameof(IRecordValueEditor.Trait)] = trait,
                [nameof(IRecordValueEditor.Logger)] = NullLogger.Instance,
                [nameof(IRecordValueEditor.AppSettings)] = Fake<IAppSettings>.Create(),
                [nameof(IRecordValueEditor.App)] = Fake<global::System.IApplication>.Create(new Dictionary<string, object> { ["Platform"] = global::Mvvm.Core.ApplicationPlatform.Wpf }),
            });
            return new NumberTraitDataEditor(host, new MutableNumberTraitData(trait));
        }

        [Fact]
        public void A_required_field_blocks_saving_until_it_has_a_valid_value()
        {
            var editor = Editor(true);
            // An empty required field cannot be saved and gives a reason.
            Assert.False(editor.CanSave(out var missing));
            Assert.NotNull(missing);
            // The same empty field can be saved when it is not required.
            Assert.True(Editor(false).CanSave(out _));

            // 30 parses as a number, so saving is allowed and no reason is given.
            editor.DisplayValue = "30";
            Assert.True(editor.CanSave(out var reason));
            Assert.Null(reason);
            // A typed value that is not a number blocks saving with its own reason.
            editor.DisplayValue = "3O";
            Assert.False(editor.CanSave(out reason));
            // The reason is compared with the one given for the empty field, so a parse failure
            // must not be reported as a missing value.
            Assert.NotEqual(missing, reason);
        }
    }
}
