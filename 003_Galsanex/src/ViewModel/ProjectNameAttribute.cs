/*
 * Checks a project name string before it is used as a file name. A non-string, null or empty value
 * passes, so this attribute never makes the name required. A whitespace-only name fails as too
 * short. Characters that FilePath.ValidateFilename rejects fail next, and the message names only
 * the first of them. Leading or trailing whitespace fails last.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Galsanex.ViewModel
{
   public class ProjectNameAttribute : ValidationAttribute
   {
      protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
      {
         if (value is not string projName || string.IsNullOrEmpty(projName))
         {
            return ValidationResult.Success;
         }

         if (string.IsNullOrWhiteSpace(projName) || projName.Length < 1)
         {
            return validationContext.CreateValidationResult(Properties.StringResources.ProjectNameTooShortValidationMessage);
         }

         if (!DorneBex.Core.IO.FilePath.ValidateFilename(projName, out ImmutableArray<string> invalidCharacters))
         {
            return validationContext.CreateValidationResult(string.Format(Properties.StringResources.ProjectNameInvalidCharacterFormatMessage, invalidCharacters.FirstOrDefault()));
         }

         // Whitespace-only names were already rejected above, so this only catches names such as "
         // abc" or "abc ".
         if (char.IsWhiteSpace(projName.Last()) || char.IsWhiteSpace(projName.First()))
         {
            return validationContext.CreateValidationResult(Properties.StringResources.ProjectNameWhitespaceValidationMessage);
         }

         return ValidationResult.Success;
      }
   }
}
