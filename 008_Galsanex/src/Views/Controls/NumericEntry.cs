using System;
using System.Globalization;
using System.Linq;

using Xamarin.CommunityToolkit.Behaviors;

using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
   /// <summary>
   /// Attached properties that turn an EntryView into a numeric input. While the entry is
   /// unfocused, Value drives Text; while focused, typed Text drives Value and is only normalized
   /// back from Value on focus loss.
   /// </summary>
   public static class NumericEntry
   {
      // See https://docs.microsoft.com/en-us/xamarin/xamarin-forms/app-fundamentals/custom-renderer/entry
      //    for reference/inspiration.
      public static readonly BindableProperty NumericTypeProperty = BindableProperty.CreateAttached( "NumericType",
                                                                                                    typeof( NumericType ),
                                                                                                    typeof( NumericEntry ),
                                                                                                    NumericType.Decimal,
                                                                                                    BindingMode.OneWay,
                                                                                                    propertyChanged: WhenNumericTypeChanges );

      /// <summary>
      /// Default double.MaxValue leaves the upper end open. Integer entries cap it to int.MaxValue.
      /// </summary>
      public static readonly BindableProperty MaximumValueProperty = BindableProperty.CreateAttached( "MaximumValue",
                                                                                                      typeof( double ),
                                                                                                      typeof( NumericEntry ),
                                                                                                      double.MaxValue,
                                                                                                      BindingMode.OneWay,
                                                                                                      propertyChanged: WhenMaximumChanges,
                                                                                                      coerceValue:     CoerceMaximum );

      /// <summary>
      /// Default double.MinValue leaves the lower end open. Integer entries cap it to int.MinValue.
      /// </summary>
      public static readonly BindableProperty MinimumValueProperty = BindableProperty.CreateAttached( "MinimumValue",
                                                                                                      typeof( double ),
                                                                                                      typeof( NumericEntry ),
                                                                                                      double.MinValue,
                                                                                                      BindingMode.OneWay,
                                                                                                      propertyChanged: WhenMinimumChanges,
                                                                                                      coerceValue:     CoerceMinimum );

      /// <summary>
      /// Two-way, and null means no number. Typed text only writes null back when AllowNullValue is
      /// true.
      /// </summary>
      public static readonly BindableProperty ValueProperty = BindableProperty.CreateAttached( "Value",
                                                                                               typeof( double? ),
                                                                                               typeof( NumericEntry ),
                                                                                               null,
                                                                                               BindingMode.TwoWay,
                                                                                               propertyChanged: WhenValueChanges );

      /// <summary>
      /// Default false. Nothing is validated or synced until this is set true on the entry.
      /// </summary>
      internal static readonly BindableProperty IsEnabledProperty = BindableProperty.CreateAttached( "IsEnabled",
                                                                                                     typeof( bool ),
                                                                                                     typeof( NumericEntry ),
                                                                                                     false,
                                                                                                     BindingMode.OneWay,
                                                                                                     propertyChanged: WhenIsEnabledChanges );

      /// <summary>
      /// Applies to Decimal entries only. Integer entries always use zero decimal places.
      /// </summary>
      public static readonly BindableProperty DecimalPlacesProperty = BindableProperty.CreateAttached( "DecimalPlaces",
                                                                                                      typeof( int ),
                                                                                                      typeof( NumericEntry ),
                                                                                                      2,
                                                                                                      BindingMode.OneWay,
                                                                                                      propertyChanged: WhenDecimalPlacesChanges );

      public static readonly BindableProperty AllowNullValueProperty = BindableProperty.CreateAttached( "AllowNullValue",
                                                                                                        typeof( bool ),
                                                                                                        typeof( NumericEntry ),
                                                                                                        false,
                                                                                                        BindingMode.OneWay );

      #region GETTERS AND SETTERS

      /// <summary>
      /// The getters throw ArgumentNullException for a null entry, while the setters below silently
      /// ignore it.
      /// </summary>
      public static bool GetAllowNullValue( EntryView entry )
      {
         if( entry is null )
            throw new ArgumentNullException( nameof( entry ) );
         return ( bool )entry.GetValue( AllowNullValueProperty );
      }

      public static int GetDecimalPlaces( EntryView entry )
      {
         if( entry is null )
            throw new ArgumentNullException( nameof( entry ) );
         return ( int )entry.GetValue( DecimalPlacesProperty );
      }

      public static double GetMaximumValue( EntryView entry )
      {
         if( entry is null )
            throw new ArgumentNullException( nameof( entry ) );
         return ( double )entry.GetValue( MaximumValueProperty );
      }

      public static double GetMinimumValue( EntryView entry )
      {
         if( entry is null )
            throw new ArgumentNullException( nameof( entry ) );
         return ( double )entry.GetValue( MinimumValueProperty );
      }

      public static NumericType GetNumericType( EntryView entry )
      {
         if( entry is null )
            throw new ArgumentNullException( nameof( entry ) );
         return ( NumericType )entry.GetValue( NumericTypeProperty );
      }

      /// <summary>
      /// There is no null check here, so element must not be null.
      /// </summary>
      public static double? GetValue( EntryView element )
      {
         return ( double? )element.GetValue( ValueProperty );
      }

      public static void SetAllowNullValue( EntryView element, bool value )
      {
         element.SetValue( AllowNullValueProperty, value );
      }

      public static void SetDecimalPlaces( EntryView entry, int decimals )
      {
         // A null entry is ignored.
         entry?.SetValue( DecimalPlacesProperty, decimals );
      }

      public static void SetMaximumValue( EntryView entry, double maximum )
      {
         entry?.SetValue( MaximumValueProperty, maximum );
      }

      public static void SetMinimumValue( EntryView entry, double minimum )
      {
         entry?.SetValue( MinimumValueProperty, minimum );
      }

      public static void SetNumericType( EntryView entry, NumericType numericType )
      {
         entry?.SetValue( NumericTypeProperty, numericType );
      }

      /// <summary>
      /// There is no null check here, so element must not be null.
      /// </summary>
      public static void SetValue( EntryView element, double? value )
      {
         element.SetValue( ValueProperty, value );
      }

      internal static bool GetIsEnabled( EntryView entry )
      {
         if( entry is null )
            throw new ArgumentNullException( nameof( entry ) );
         return ( bool )entry.GetValue( IsEnabledProperty );
      }

      internal static void SetIsEnabled( EntryView entry, bool isEnabled )
      {
         entry?.SetValue( IsEnabledProperty, isEnabled );
      }

      #endregion

      #region PROPERTY VALUE COERCION

      private static object CoerceMaximum( BindableObject bindable, object value )
      {
         if( !( bindable is EntryView entryView ) )
            return value;

         double maximumValue = ( double )value;
         double minimumValue = GetMinimumValue( entryView );

         // Maximum cannot be less than the minimum.
         if( maximumValue < minimumValue )
            maximumValue = minimumValue;

         // The integer maximum is capped to int.MaxValue and rounded down, and the minimum is
         // rounded up. The integer range therefore stays inside the requested one: bounds 1.2 and
         // 5.8 become 2 and 5.
         return GetNumericType( entryView ) == NumericType.Integer
                   ? Math.Floor( Math.Min( int.MaxValue, maximumValue ) )
                   : maximumValue;
      }

      private static object CoerceMinimum( BindableObject bindable, object value )
      {
         if( !( bindable is EntryView entryView ) )
            return value;

         double minimumValue = ( double )value;
         double maximumValue = GetMaximumValue( entryView );

         // Minimum cannot be greater than the maximum.
         if( minimumValue > maximumValue )
            minimumValue = maximumValue;

         // Rounding up keeps the lowest allowed integer at or above the requested minimum. Capping
         // at int.MinValue keeps the bound within int range.
         return GetNumericType( entryView ) == NumericType.Integer
                   ? Math.Ceiling( Math.Max( int.MinValue, minimumValue ) )
                   : minimumValue;
      }

      #endregion

      #region BEHAVIOR DELEGATION

      private static void SyncNumericValidationProperties( EntryView entryView )
      {
         // Hack way to sync this up because these values are used in the Value coercion, so we need them to be in sync
         //    AS WELL AS in sync with the validation.
         NumericValidationBehavior numericValidationBehavior =  entryView.Entry.GetBehavior<NumericValidationBehavior>();

         if( numericValidationBehavior is null )
            return;

         NumericType numericType = GetNumericType( entryView );

         numericValidationBehavior.MinimumValue         = GetMinimumValue( entryView );
         numericValidationBehavior.MaximumValue         = GetMaximumValue( entryView );
         // Integer entries get zero decimal places in the behavior, so fractional input is flagged
         // there too.
         numericValidationBehavior.MinimumDecimalPlaces = numericType == NumericType.Decimal ? GetDecimalPlaces( entryView ) : 0;
         numericValidationBehavior.MaximumDecimalPlaces = numericType == NumericType.Decimal ? GetDecimalPlaces( entryView ) : 0;
      }

      // This sometimes gets called after the SyncValueFromText, resulting in possibly changing the string again,
      //    since the value changes can trigger the validation behavior and changes to that can lead to changing
      //    the Text (even if it isn't currently focused).
      private static void SyncTextFromValue( EntryView entry )
      {
         double? value = GetValue( entry );

         // Special condition for when null is a valid value.  Because an actual Nullable is a value type, we can simply not
         //    bind to that, otherwise, it will never be null.
         if( !value.HasValue && GetAllowNullValue( entry ) )
         {
            // A null Value only blanks the text when nulls are allowed. Otherwise it falls through
            // and shows as zero.
            entry.Text = null;

            return;
         }

         // Next step is to get the Decimal Places format the text field with proper amounts
         //    of decimals; we don't have to really worry about the leading/trailing zeroes here
         //    but could consider it.
         int decimalPlaces = GetDecimalPlaces( entry );
         // The format uses only '#', one per decimal place, so trailing zeros are dropped and
         // extra digits are rounded away. With 2 places, 3.5 shows "3.5" and 3.456 shows "3.46".
         string decimalFormat = String.Join( "",
                                              Enumerable.Range( 0, decimalPlaces )
                                                        .Select( _ => "#" ) );

         // When nulls are not allowed, a missing value is shown as 0.
         double adjustedVal = value ?? 0d;

         string text = GetNumericType( entry ) != NumericType.Integer
                          ? adjustedVal.ToString( $"########0.{decimalFormat}", CultureInfo.CurrentCulture )
                          : $"{(int)( value ?? 0d ):D}";

         entry.Text = text;
      }

      private static void SyncValueFromText( EntryView entry, string? textInput )
      {
         (bool valid, string? validatedText, double? validatedValue) = ValidateInputText( entry, textInput, entry.Entry.IsFocused );

         // Since we tried to set an invalid value, we should just reapply the validated text to the widget and say we're done.
         // This will also rerun the validation, but since this is just undoing a previous change, there shouldn't be
         //   more recursion.
         // There's the case where we would try to apply a previous value twice, though; doing an RC math function, for example
         //    could trigger it.
         if( !valid )
         {
            // Writing the shortened text raises TextChanged again, so this method runs once more
            // with the trimmed string, which then passes the decimal-place check.
            entry.Text = validatedText;

            return;
         }

         // Just set the value back on the bindings.  This should not trigger another change to the Text value.
         if( !validatedValue.HasValue && !GetAllowNullValue( entry ) )
            return;

         entry.SetValue( ValueProperty, validatedValue );
      }

      private static (bool, string?, double?) ValidateInputText( EntryView entryView, string? inputText, bool ignorePending=true )
      {
         // Null or empty text is valid and maps to no value. The caller decides whether that may
         // clear Value.
         if( string.IsNullOrEmpty( inputText ) )
            return ( true, inputText, null );

         int    decimalPlaces = GetDecimalPlaces( entryView );
         NumericType numericType  = GetNumericType( entryView );

         // Check for the decimals to enforce the selected decimal places count.
         // This should always allow the truncated value to be kept in the present state until the decimals are updated
         //    somehow.
         if( numericType == NumericType.Decimal )
         {
            int textLength = inputText.Length;
            // Only the first occurrence of the culture's separator is found, so extra separators
            // count toward the decimal places.
            int decimalIndex = inputText.IndexOf( CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                                                  StringComparison.Ordinal );

            if( decimalIndex >= 0 )
            {
               // The count includes every character after the first separator. With "." as
               // separator and 2 places, "12.345" has length 6, separator index 2 and 3 entered
               // places, so it is cut back to "12.34" and reported as not valid.
               int enteredDecimalPlaces= textLength - ( decimalIndex + 1 );

               if( enteredDecimalPlaces > decimalPlaces )
                  return ( false, inputText.Substring( 0, textLength - ( enteredDecimalPlaces - decimalPlaces ) ), null );
            }

            // Also debounces while entering.
            if( ignorePending )
            {
               // && binds tighter than ||, so text is pending when it ends with the separator, or
               // when it contains a separator and ends with "0". With "." as separator, "1." and
               // "1.50" count as pending and return no value; "150" does not.
               bool isPendingDecimalValue = inputText.EndsWith( CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator ) ||
                                            inputText.Contains( CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator )
                                         && inputText.EndsWith( "0" );

               if( isPendingDecimalValue )
                  return ( true, inputText, null );
            }
         }

         // This overload parses with the current culture, matching the separator lookup above.
         // Unparseable text still counts as valid but carries no value.
         if( !double.TryParse( inputText, out double value ) )
            return ( true, inputText, null );

         double placesMultiplier    = Math.Pow( 10, decimalPlaces );
         // Integer uses Floor (-3.5 becomes -4) but Decimal truncates toward zero. With 2 places,
         // 3.479 becomes 347.9, then 347, then 3.47, and -3.479 becomes -3.47. Minimum and maximum
         // are not applied here.
         double programmaticalValue = numericType switch
                                      {
                                         NumericType.Integer => Math.Floor( value ),
                                         NumericType.Decimal => ( Math.Truncate( value * placesMultiplier ) / placesMultiplier ),
                                         _ => value
                                      };

         return ( true, inputText, programmaticalValue );
      }

      private static void WhenActualEntryPropertyChanges( object? sender, System.ComponentModel.PropertyChangedEventArgs e )
      {
         // The sender is the inner Entry, not the EntryView that holds the attached values.
         if( !( sender is Entry entry ) )
            return;

         // Ignore all other properties.
         if( e.PropertyName != InputView.IsFocusedProperty.PropertyName )
            return;

         // Walks up the visual tree to the owning EntryView. An Entry outside one is ignored.
         if( !( entry.FindParentOfType<EntryView>() is { } parent ) )
            return;

         // If we are no longer focused, then sync the input text to the value (if valid), then remove any extra protected/guide
         //    text as needed by sinking the value from the bound value itself.
         if( !entry.IsFocused )
         {
            // This may apply a new Text value that is "valid", but isn't the latest character(s) entered if set
            SyncValueFromText( parent, parent.Text );

            // This is to undo the change made to the Text parameter...
            SyncTextFromValue( parent );
         }

         // Otherwise, let it ride.  Feedback can be given via the validation rules.
      }

      /// <summary>
      /// Changing the number of places alters both the text format and the truncation of typed
      /// values, so the behavior is resynced first, then the text.
      /// </summary>
      private static void WhenDecimalPlacesChanges( BindableObject bindable, object oldvalue, object newvalue )
      {
         if( !( bindable is EntryView entryView ) )
            return;

         // This needs to update the validation behavior as well.
         SyncNumericValidationProperties( entryView );

         // This should immediately update the entry text because this changes the character
         //    count allowed and the Value coercion.
         SyncTextFromValue( entryView );
      }

      private static void WhenIsEnabledChanges( BindableObject bindable, object oldvalue, object newvalue )
      {
         if( !( bindable is EntryView entryView ) )
            return;

         // A non-bool new value counts as false. True attaches the behavior and both handlers, and
         // false detaches them. This callback only fires on an actual change, so handlers are not
         // added twice by repeated true settings.
         if( newvalue as bool? ?? false )
         {
            // Add validation behaviors...
            entryView.Entry.GetOrAddBehavior<NumericValidationBehavior>();

            // From this point on, all text changes should be vetted first.
            entryView.TextChanged += WhenTextChanges;

            // This is just a litmus test to determine whether or not the value needs to get synced based
            //    upon remaining focused (true) or losing it (false).
            entryView.Entry.PropertyChanged += WhenActualEntryPropertyChanges;

            // Also need to sync the validation behavior properties from these properties because
            //    the value is coerced to the min/max values and will result in the entry text not
            //    being a phsyical valid value per the behavior.  The Text value may be updated but
            //    is always vetted through the value tracking properties (AND, the numeric validationBehavior).
            SyncNumericValidationProperties( entryView );

            // Set the initial value's text to the entry if possible...
            SyncTextFromValue( entryView );
         }
         else
         {
            // This will unvet or remove feedback from typing in text that may not actually match the value itself.
            entryView.Entry.RemoveBehavior<NumericValidationBehavior>();

            // This should take over and pound the text to what the value was last on focus change.
            entryView.TextChanged -= WhenTextChanges;

            // De-litmus testify the PropertyChanged event.
            entryView.Entry.PropertyChanged -= WhenActualEntryPropertyChanges;
         }
      }

      private static void WhenMaximumChanges( BindableObject bindable, object oldvalue, object newvalue )
      {
         if( !( bindable is EntryView entryView ) )
            return;

         // This has effects on minimum so let it coerce.
         bindable.CoerceValue( MinimumValueProperty );

         // This runs after the minimum is coerced so the behavior sees the final pair of bounds.
         SyncNumericValidationProperties( entryView );

         // Value probably got coerced here and the Text always needs to be the indication of the value itself
         //    whenever not in focus.  This will effectively force change the text contents in the unfocused entry.
         SyncTextFromValue( entryView );
      }

      private static void WhenMinimumChanges( BindableObject bindable, object oldvalue, object newvalue )
      {
         if( !( bindable is EntryView entryView ) )
            return;

         // This has effects on maximum so let it coerce.
         bindable.CoerceValue( MaximumValueProperty );

         // This runs after the maximum is coerced so the behavior sees the final pair of bounds.
         SyncNumericValidationProperties( entryView );

         // Value probably got coerced here and the Text always needs to be the indication of the value itself
         //    whenever not in focus.  This will effectively force change the text contents in the unfocused entry.
         SyncTextFromValue( entryView );
      }

      private static void WhenNumericTypeChanges( BindableObject bindable, object oldvalue, object newvalue )
      {
         if( !( bindable is EntryView entryView ) )
            return;

         // Both bounds are coerced again because integer mode rounds them inward. This must happen
         // before the sync below so the behavior receives the rounded bounds.
         bindable.CoerceValue( MinimumValueProperty );
         bindable.CoerceValue( MaximumValueProperty );

         // Note: Best not to disable the validation behaviors since then we have to manage both ourselves and the
         //    behavior manages the limit messages.
         SyncNumericValidationProperties( entryView );

         // This will update the presentation text based upon the value constrained by the new coerced
         //    minimum/maximum values.
         SyncTextFromValue( entryView );
      }

      private static void WhenTextChanges( object? sender, TextChangedEventArgs e )
      {
         if( !( sender is EntryView entryView ) )
            return;

         // Get the intent and apply it to the value, but the validation behaviors may remove this
         //    behavior value when evaluated.  It may also need to get resync'd back in the separate
         //    handler when the value changes which would happen only if the value was coerced.
         SyncValueFromText( entryView, e.NewTextValue );
      }

      private static void WhenValueChanges( BindableObject bindable, object oldvalue, object newvalue  )
      {
         if( !( bindable is EntryView entryView ) )
            return;

         // If the view is focused, this means the user has changed the text and then updated the value
         //    via a direct change of some sort.  This continues to allow the user to enter the changed value
         //    but not confuse them at this point.  It will effectively result in a noop as the Text is already
         //    updated for this upcoming value change.
         if( entryView.Entry.IsFocused )
            return;

         // Only reached when unfocused, so programmatic or coerced values never overwrite text the
         // user is still typing.
         SyncTextFromValue( entryView );
      }

      #endregion
   }
}
