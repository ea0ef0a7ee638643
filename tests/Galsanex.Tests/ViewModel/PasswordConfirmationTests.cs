using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// The password and confirmation entries, where the password is edited after the
    /// confirmation was typed.
    /// </summary>
    public class PasswordConfirmationTests
    {
        [Fact]
        public void Editing_the_password_to_match_the_typed_confirmation_clears_the_mismatch()
        {
            var password = new PasswordViewModel { Password = "secret1" };
            password.ConfirmPassword = "secret2";
            Assert.True(password.PropertyHasErrors(nameof(PasswordViewModel.ConfirmPassword)));

            password.Password = "secret2";

            Assert.False(password.PropertyHasErrors(nameof(PasswordViewModel.ConfirmPassword)));
        }
    }
}
