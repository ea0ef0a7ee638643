using System.ComponentModel.DataAnnotations;

namespace Mvvm.Core
{
    public static class ValidationContextExtensions
    {
        /// <summary>
        /// Create <see cref="ValidationResult"/> for the current context
        /// </summary>
        /// <param name="validationContext">Validation context, stores the current member name</param>
        /// <param name="errorMessage">Current error message</param>
        public static ValidationResult CreateValidationResult(this ValidationContext validationContext, string errorMessage)
        {
            // A null member name yields a result with no member names, not an array holding a null
            // entry.
            var memberNames = validationContext.MemberName != null 
                ? new[] {validationContext.MemberName} 
                : null;
            
            return new ValidationResult(errorMessage, memberNames);
        }
    }
}
