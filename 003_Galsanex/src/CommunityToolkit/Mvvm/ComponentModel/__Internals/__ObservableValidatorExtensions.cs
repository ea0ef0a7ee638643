/*
 * Maps each listed view model type to an Action<object> that validates the properties marked for
 * checking on an instance of that type. A caller picks the matching overload by the static type of
 * its argument, keeps the returned delegate, and later invokes it with the object to check. Each
 * delegate first casts that object back to the overload's type. Only the ManualCoordinateViewModel
 * delegate then does more: it passes three string properties in turn to
 * __ObservableValidatorHelper.ValidateProperty, while every other delegate stops after the cast.
 * No state is shared between the overloads.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
namespace CommunityToolkit.Mvvm.ComponentModel.__Internals
{
    internal static partial class __ObservableValidatorExtensions
    {
        /// <summary>
        /// Hidden from IntelliSense and marked obsolete, so calling it by hand gives a compile-time
        /// warning. The overload is chosen by the compile-time type of the argument, so a MainTab
        /// held in a variable typed as object would not bind here. The argument's value is not
        /// read; the returned delegate receives its target object each time it is called instead.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.MainTab instance)
        {
            // Declared static, so it cannot capture the instance parameter or any other local. The
            // delegate therefore works on whatever object it is handed at call time, and one
            // delegate can be reused for many MainTab objects.
            static void ValidateAllProperties(object obj)
            {
                // The cast is the entire body. An object of any other type throws
                // InvalidCastException. A MainTab passes through with nothing checked.
                global::Galsanex.ViewModel.MainTab instance = (global::Galsanex.ViewModel.MainTab)obj;
            }
            // Converts the local function to Action<object>. The caller owns the delegate and
            // decides when, and how often, to run it.
            return ValidateAllProperties;
        }

        /// <summary>
        /// LabelEditManager gets the same shape as the MainTab overload: a typed entry point whose
        /// delegate only casts. Running it on a LabelEditManager changes nothing.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.LabelEditManager instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.LabelEditManager instance = (global::Galsanex.ViewModel.LabelEditManager)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// Each overload's local function can reuse the name ValidateAllProperties without
        /// conflict, because local functions are scoped to the method that encloses them and the
        /// outer methods differ by parameter type.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.LicenseAssignmentDetailsViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.LicenseAssignmentDetailsViewModel instance = (global::Galsanex.ViewModel.LicenseAssignmentDetailsViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// Even when nothing is validated, the method returns a real delegate rather than null, so
        /// callers can invoke the result for LocationSourceSettingsViewModel without a null check.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.LocationSourceSettingsViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.LocationSourceSettingsViewModel instance = (global::Galsanex.ViewModel.LocationSourceSettingsViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// For MainMenuViewModel, the only exception the delegate can raise is the
        /// InvalidCastException from a mismatched object.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.MainMenuViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.MainMenuViewModel instance = (global::Galsanex.ViewModel.MainMenuViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// MainPageViewModel follows the same cast-only pattern; its delegate has no side effects
        /// on a matching object.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.MainPageViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.MainPageViewModel instance = (global::Galsanex.ViewModel.MainPageViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// MainViewModel likewise receives a delegate that performs only the cast, so invoking it
        /// before or after edits gives the same outcome.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.MainViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.MainViewModel instance = (global::Galsanex.ViewModel.MainViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// Unlike its neighbours, this overload returns a delegate that actually runs checks, on
        /// three string properties of ManualCoordinateViewModel.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.ManualCoordinateViewModel instance)
        {
            // Still static, so property values are read from the cast object when the delegate
            // runs, not when it is created. For example, if Ordinate1StringValue changes from "12"
            // to "12.5" after CreateAllPropertiesValidator returns, the next invocation checks
            // "12.5".
            static void ValidateAllProperties(object obj)
            {
                // Here the cast result is actually used. A wrong type throws InvalidCastException
                // before any property is read. A null obj ends in NullReferenceException, because
                // the cast either fails to unbox it or yields a null reference whose properties
                // are then read.
                global::Galsanex.ViewModel.ManualCoordinateViewModel instance = (global::Galsanex.ViewModel.ManualCoordinateViewModel)obj;
                // Each call hands the helper the instance, the property's current value and the
                // property's name as a literal string. The literal must match the property name
                // exactly, so renaming Ordinate1StringValue without updating this string leaves
                // the check keyed to a name that no longer exists.
                global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__ObservableValidatorHelper.ValidateProperty(instance, instance.Ordinate1StringValue, "Ordinate1StringValue");
                // Runs only after the first ordinate's call has returned. The calls are
                // sequential, so if one throws, the properties after it are not checked in that
                // pass.
                global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__ObservableValidatorHelper.ValidateProperty(instance, instance.Ordinate2StringValue, "Ordinate2StringValue");
                // ZoneString is checked last, and the helper sees the three properties in this
                // order. Adding another property to check means adding one more line in this same
                // pattern.
                global::CommunityToolkit.Mvvm.ComponentModel.__Internals.__ObservableValidatorHelper.ValidateProperty(instance, instance.ZoneString, "ZoneString");
            }
            // Creating the delegate runs none of the three checks; they happen only when the
            // caller invokes it with a ManualCoordinateViewModel.
            return ValidateAllProperties;
        }

        /// <summary>
        /// From here on, the parameter types come from Galsanex.ViewModel.Map, apart from one type
        /// in Map.Measuring and SortLayerCascadingSelectionItem. The global:: prefix makes each
        /// name resolve from the root namespace, even though this class sits inside
        /// CommunityToolkit.Mvvm.ComponentModel.__Internals.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ActiveEditableVertexViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                // The cast result is stored but nothing further happens, so an
                // ActiveEditableVertexViewModel is never checked here.
                global::Galsanex.ViewModel.Map.ActiveEditableVertexViewModel instance = (global::Galsanex.ViewModel.Map.ActiveEditableVertexViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// Button types such as AddPointButton get their own overload too; its delegate does
        /// nothing beyond confirming the object's type.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.AddPointButton instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.AddPointButton instance = (global::Galsanex.ViewModel.Map.AddPointButton)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// AllRecordTypesLayerOption follows the cast-only shape; passing any other layer option
        /// type to its delegate throws InvalidCastException.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.AllRecordTypesLayerOption instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.AllRecordTypesLayerOption instance = (global::Galsanex.ViewModel.Map.AllRecordTypesLayerOption)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// AverageCaptureButton's delegate returns immediately after the cast.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.AverageCaptureButton instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.AverageCaptureButton instance = (global::Galsanex.ViewModel.Map.AverageCaptureButton)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// Kept separate from the BaseMapLayerOption overload below. If an argument's static type
        /// converts to more than one listed parameter type, C# overload resolution picks the most
        /// specific applicable one, or reports the call as ambiguous.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.BaseMapLayerCategoryOption instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.BaseMapLayerCategoryOption instance = (global::Galsanex.ViewModel.Map.BaseMapLayerCategoryOption)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// BaseMapLayerOption's delegate casts and returns, leaving the instance unchanged.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.BaseMapLayerOption instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.BaseMapLayerOption instance = (global::Galsanex.ViewModel.Map.BaseMapLayerOption)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// ChangeCaptureSettingsButton receives the same cast-only delegate as the other button
        /// overloads.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ChangeCaptureSettingsButton instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.ChangeCaptureSettingsButton instance = (global::Galsanex.ViewModel.Map.ChangeCaptureSettingsButton)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// ClusterMarkerViewModel has nothing checked; a matching object passes straight through.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ClusterMarkerViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.ClusterMarkerViewModel instance = (global::Galsanex.ViewModel.Map.ClusterMarkerViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// CompleteCaptureButton's delegate only verifies the type.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.CompleteCaptureButton instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.CompleteCaptureButton instance = (global::Galsanex.ViewModel.Map.CompleteCaptureButton)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// EditableMapViewModel's delegate is cast-only; a null obj simply returns if the type is a
        /// class, since nothing is read from it.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.EditableMapViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.EditableMapViewModel instance = (global::Galsanex.ViewModel.Map.EditableMapViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// GeoTraitsMapViewModel follows the same pattern with no property checks.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.GeoTraitsMapViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.GeoTraitsMapViewModel instance = (global::Galsanex.ViewModel.Map.GeoTraitsMapViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// ImportLayerViewModel's delegate performs the cast and nothing else.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ImportLayerViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.ImportLayerViewModel instance = (global::Galsanex.ViewModel.Map.ImportLayerViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// ImportPreviewMapViewModel gets a cast-only delegate, distinct from the
        /// ImportLayerViewModel one above because the parameter types differ.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ImportPreviewMapViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.ImportPreviewMapViewModel instance = (global::Galsanex.ViewModel.Map.ImportPreviewMapViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// ManageReferenceLayersViewModel's delegate checks no properties.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ManageReferenceLayersViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.ManageReferenceLayersViewModel instance = (global::Galsanex.ViewModel.Map.ManageReferenceLayersViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// MapFeatureViewModel has a cast-only validator.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.MapFeatureViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.MapFeatureViewModel instance = (global::Galsanex.ViewModel.Map.MapFeatureViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// MapLayerOption's delegate only casts. Derived option types listed elsewhere in this
        /// class each have their own overload.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.MapLayerOption instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.MapLayerOption instance = (global::Galsanex.ViewModel.Map.MapLayerOption)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// MapLayerSelectorViewModel's delegate returns right after the cast.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.MapLayerSelectorViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.MapLayerSelectorViewModel instance = (global::Galsanex.ViewModel.Map.MapLayerSelectorViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// MapLayerWithLabels receives the same cast-only delegate.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.MapLayerWithLabels instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.MapLayerWithLabels instance = (global::Galsanex.ViewModel.Map.MapLayerWithLabels)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// MapRotateOptionsViewModel has nothing validated here.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.MapRotateOptionsViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.MapRotateOptionsViewModel instance = (global::Galsanex.ViewModel.Map.MapRotateOptionsViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// MapViewModel's delegate only confirms the type of the object it is given.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.MapViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.MapViewModel instance = (global::Galsanex.ViewModel.Map.MapViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// The only parameter type from the Map.Measuring namespace; like most here, its delegate
        /// returns right after the cast.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.Measuring.MeasureSessionViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.Measuring.MeasureSessionViewModel instance = (global::Galsanex.ViewModel.Map.Measuring.MeasureSessionViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// MovePointButton follows the button overloads' cast-only pattern.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.MovePointButton instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.MovePointButton instance = (global::Galsanex.ViewModel.Map.MovePointButton)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// OfflineLayerCategoryOption's delegate performs only the cast.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.OfflineLayerCategoryOption instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.OfflineLayerCategoryOption instance = (global::Galsanex.ViewModel.Map.OfflineLayerCategoryOption)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// SortLayerCascadingSelectionItem is named from the global namespace rather than a Galsanex
        /// namespace, so its fully qualified name is just the bare type name with the global
        /// prefix. Its validator is empty like the others.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::SortLayerCascadingSelectionItem instance)
        {
            static void ValidateAllProperties(object obj)
            {
                // A mismatched object throws InvalidCastException here, just as in the Galsanex
                // overloads.
                global::SortLayerCascadingSelectionItem instance = (global::SortLayerCascadingSelectionItem)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// OfflineLayerOption gets its own overload next to the category overload; each delegate
        /// accepts only its own type.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.OfflineLayerOption instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.OfflineLayerOption instance = (global::Galsanex.ViewModel.Map.OfflineLayerOption)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// ProjectPositionPreviewMapViewModel's delegate checks no properties.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ProjectPositionPreviewMapViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.ProjectPositionPreviewMapViewModel instance = (global::Galsanex.ViewModel.Map.ProjectPositionPreviewMapViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// ProjectSettingReferenceLayerOption has a cast-only validator.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ProjectSettingReferenceLayerOption instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.ProjectSettingReferenceLayerOption instance = (global::Galsanex.ViewModel.Map.ProjectSettingReferenceLayerOption)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// RecordLabelGeometry's delegate returns after the cast.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.RecordLabelGeometry instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.RecordLabelGeometry instance = (global::Galsanex.ViewModel.Map.RecordLabelGeometry)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// RecordTypeLayerOption, like the other layer options, is type-checked only.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.RecordTypeLayerOption instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.RecordTypeLayerOption instance = (global::Galsanex.ViewModel.Map.RecordTypeLayerOption)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// ReferenceLayerSettingsViewModel receives the cast-only delegate.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel instance = (global::Galsanex.ViewModel.Map.ReferenceLayerSettingsViewModel)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// RemovePointButton completes the set of button overloads, all of which are cast-only.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.RemovePointButton instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.RemovePointButton instance = (global::Galsanex.ViewModel.Map.RemovePointButton)obj;
            }
            return ValidateAllProperties;
        }

        /// <summary>
        /// Last overload. A further view model type would need its own overload in this same
        /// pattern, returning a static local function that casts before any property checks.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        [Obsolete("This method is not intended to be called directly by user code")]
        public static Action<object> CreateAllPropertiesValidator(global::Galsanex.ViewModel.Map.ScreenGeometryViewModel instance)
        {
            static void ValidateAllProperties(object obj)
            {
                global::Galsanex.ViewModel.Map.ScreenGeometryViewModel instance = (global::Galsanex.ViewModel.Map.ScreenGeometryViewModel)obj;
            }
            return ValidateAllProperties;
        }
    }
}
