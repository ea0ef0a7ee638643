/*
 * Checks how a number field's editor handles custom keys pressed on the number pad: entering a
 * chosen key's value, and keeping and showing values outside the 32-bit range when the field has a
 * key the tests call an append key.
 */
using System.Threading.Tasks;
using Galsanex.Storage.Model.MetaData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Xunit;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// A number field's custom keys, as pressed on the number pad.
    /// </summary>
    public class NumPadKeyTests
    {
        /// <summary>
        /// Each editor's metadata holds only the given keys, and every test here passes false as
        /// the shared helper's first argument.
        /// </summary>
        private static NumberTraitDataEditor Editor(params CustomKey[] keys) =>
            RequiredFieldTests.Editor(false, new TraitMetaData { CustomKeys = keys });

        [Fact]
        public async Task The_third_custom_key_enters_the_third_keys_value()
        {
            var editor = Editor(new CustomKey("A", 1, true), new CustomKey("B", 2, true), new CustomKey("C", 3, true));

            Assert.True(await editor.HandleNumPadKey(NumPadKey.Custom3));

            Assert.Equal(3, editor.Value);
        }

        [Fact]
        public async Task An_append_key_on_a_number_above_the_32_bit_range_keeps_the_number()
        {
            var editor = Editor(new CustomKey("F", 0));
            // 5,000,000,000 is above int.MaxValue (2,147,483,647), so any narrowing to 32 bits
            // would change it.
            editor.Value = 5_000_000_000;

            Assert.True(await editor.HandleNumPadKey(NumPadKey.Custom1));

            Assert.Equal(5_000_000_001, editor.Value);
        }

        [Fact]
        public void A_number_below_the_32_bit_range_in_a_field_with_an_append_key_is_shown()
        {
            var editor = Editor(new CustomKey("F", 0));

            // -3,000,000,000 is below int.MinValue (-2,147,483,648), so the displayed text must
            // come from the full 64-bit value.
            editor.Value = -3_000_000_000;

            Assert.Equal("-3000000000", editor.DisplayValue);
        }
    }
}
