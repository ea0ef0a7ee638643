/*
 * Turns a query comparison into the short symbol or phrase shown to users, unlike the SQL
 * operators that SqlHelpers produces for the same values.
 */
using System;
using Galsanex.Storage.Model.Query;

namespace Galsanex.Model {
    public static class FilterExtensions {
        public static string ToDisplayName(this Comparison comparison) {
            // Ordered comparisons use the single ≥ and ≤ symbols, not the two-character SQL forms,
            // and an unlisted enum value throws rather than giving blank text.
            return comparison switch {
                Comparison.Equal => "=",
                Comparison.GreaterThan => ">",
                Comparison.LessThan => "<",
                Comparison.GreaterThanOrEqual => "≥",
                Comparison.LessThanOrEqual => "≤",
                Comparison.Contains => "contains",
                Comparison.DoesNotContain => "does not contain",
                Comparison.IsNotNullOrEmpty => "has a value",
                Comparison.IsNullOrEmpty => "is empty",
                Comparison.NotEqual => "!=",
                Comparison.Between => "between",
                _ => throw new ArgumentOutOfRangeException(nameof(comparison), comparison, null)
            };
        }
    }
}
