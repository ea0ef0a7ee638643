/*
 * Maps the InputScope attached through KeyboardEffect onto the raw Android input type of the
 * element's native text field. InvalidateInputType first finds the field: either the control
 * itself, the inner field of a Material input layout, or, for an EntryView, the native view behind
 * its inner Entry's renderer. It then sets a text, number, date, time, phone, URI, email or
 * password input class for scopes that have one, and other scopes keep the field's current type.
 * The type is applied on attach and again when a Keyboard property change carries a scope other
 * than Default.
 */
using System;
using System.ComponentModel;
using Android.Text;
using Android.Widget;
using Google.Android.Material.TextField;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Views.Controls;
using Galsanex.Views.Effects;
using Xamarin.Forms.Material.Android;
using Xamarin.Forms.Platform.Android;
using PlatformEffect = Xamarin.Forms.Platform.Android.PlatformEffect;

namespace Galsanex.Droid.Effects
{
    public class InputScopeEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            InvalidateInputType();
        }
        
        private void InvalidateInputType()
        {
            // Null when no scope is attached; the field is still looked up, but nothing is
            // changed.
            var inputScope = KeyboardEffect.GetInputScope(Element);

            var edit = Control as EditText;

            // The control is not a plain EditText, so a wrapped field is searched for before
            // giving up.
            if (edit is null)
            {
                if(Control is MaterialFormsTextInputLayout inputLayout)
                {
                    edit = inputLayout.EditText;
                }
                else if (Element is EntryView formsTextView && formsTextView.Entry is not null)
                {
                    // Here the field belongs to the EntryView's inner Entry, so that Entry's
                    // renderer view is examined instead of the effect's Control.
                    var renderer = formsTextView.Entry.GetRenderer();

                    // Three native shapes are recognised: a bare EditText, a Material input
                    // layout, or a Material entry renderer whose Control holds the field. Any
                    // other view throws NotSupportedException, which OnAttached does not catch.
                    edit = renderer.View switch
                    {
                        EditText textEdit => textEdit,
                        MaterialFormsTextInputLayout input => input.EditText,
                        MaterialEntryRenderer materialEntryRenderer => materialEntryRenderer.Control.EditText,
                        _ =>
                            throw new NotSupportedException(
                                $"Unexpected control type {renderer.View.GetType()} for InputScopeEffect")
                    };
                }
                else
                {
                    // No editable field exists, so the effect leaves everything unchanged.
                    return;
                }
            }
            
            if(inputScope != null)
            {
                // SetRawInputType changes only the content type that picks the keyboard, leaving
                // the key listener and other state as they are. Cases that just break keep the
                // existing type, and a value outside the listed members throws
                // ArgumentOutOfRangeException.
                switch(inputScope)
                {
                    case InputScope.Xml:
                        break;

                    case InputScope.Srgs:
                        break;

                    case InputScope.RegularExpression:
                        break;

                    case InputScope.PhraseList:
                        break;

                    case InputScope.Default:
                        break;

                    // Paths and file names share the URI variation with URLs.
                    case InputScope.Url:
                    case InputScope.FullFilePath:
                    case InputScope.FileName:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationUri);
                        break;

                    case InputScope.EmailUserName:
                    case InputScope.EmailSmtpAddress:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationEmailAddress);
                        break;

                    case InputScope.LogOnName:
                        break;

                    case InputScope.PersonalFullName:
                        break;

                    case InputScope.PersonalNamePrefix:
                        break;

                    case InputScope.PersonalGivenName:
                        break;

                    case InputScope.PersonalMiddleName:
                        break;

                    case InputScope.PersonalSurname:
                        break;

                    case InputScope.PersonalNameSuffix:
                        break;

                    case InputScope.PostalAddress:
                        break;

                    case InputScope.PostalCode:
                        break;

                    case InputScope.AddressStreet:
                        break;

                    case InputScope.AddressStateOrProvince:
                        break;

                    case InputScope.AddressCity:
                        break;

                    case InputScope.AddressCountryName:
                        break;

                    case InputScope.AddressCountryShortName:
                        break;

                    case InputScope.CurrencyAmountAndSymbol:
                        break;

                    // Example: CurrencyAmount gives ClassNumber | NumberFlagSigned |
                    // NumberFlagDecimal, which permits a minus sign and a decimal point;
                    // CurrencyAmountAndSymbol above keeps the current type.
                    case InputScope.CurrencyAmount:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagSigned | Android.Text.InputTypes.NumberFlagDecimal);
                        break;

                    // Date, month, day and year all use the same date variation, while the
                    // month-name and day-name scopes below are left alone.
                    case InputScope.Date:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationDate);
                        break;

                    case InputScope.DateMonth:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationDate);
                        break;

                    case InputScope.DateDay:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationDate);
                        break;

                    case InputScope.DateYear:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationDate);
                        break;

                    case InputScope.DateMonthName:
                        break;

                    case InputScope.DateDayName:
                        break;

                    case InputScope.Digits:
                        break;

                    case InputScope.Number:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassNumber);
                        break;

                    case InputScope.OneChar:
                        break;

                    case InputScope.Password:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword);
                        break;

                    case InputScope.TelephoneNumber:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassPhone);
                        break;

                    case InputScope.TelephoneCountryCode:
                        break;

                    case InputScope.TelephoneAreaCode:
                        break;

                    case InputScope.TelephoneLocalNumber:
                        break;

                    // Time, hour and minute-second scopes all share the time variation.
                    case InputScope.Time:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationTime);
                        break;

                    case InputScope.TimeHour:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationTime);
                        break;

                    case InputScope.TimeMinorSec:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationTime);
                        break;

                    case InputScope.NumberFullWidth:
                        break;

                    // Both alphanumeric widths use the visible-password text variation, which
                    // keeps the characters shown rather than masked.
                    case InputScope.AlphanumericHalfWidth:
                    case InputScope.AlphanumericFullWidth:
                        edit.SetRawInputType(Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationVisiblePassword);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        protected override void OnElementPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);

            // Only the Keyboard property is handled. A change back to Default or to no scope is
            // ignored, so the previously applied input type stays on the field.
            if (args.PropertyName.Equals("Keyboard"))
            {
                var inputScope = KeyboardEffect.GetInputScope(Element);

                if(inputScope != InputScope.Default && inputScope != null)
                {
                    InvalidateInputType ();
                }
            }
        }

        protected override void OnDetached()
        {
        }
    }
}
