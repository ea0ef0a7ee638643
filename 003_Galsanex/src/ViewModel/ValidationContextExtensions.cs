using System.ComponentModel.DataAnnotations;

namespace Galsanex
{
    public static class ValidationContextExtensions
    {
        /// <summary>
        /// A failed validation of the member being validated, with <paramref name="errorMessage"/>.
        /// </summary>
        public static ValidationResult CreateValidationResult(this ValidationContext validationContext, string errorMessage) =>
            new(errorMessage, validationContext.MemberName is null ? null : new[] { validationContext.MemberName });
    }
}
