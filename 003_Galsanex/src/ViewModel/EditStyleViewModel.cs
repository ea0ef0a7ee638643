/*
 * Backs an editor screen where the user picks color, icon or shape, border and line style, opacity
 * and scale for a record or a record type, then saves the result through template storage.
 * OnAppeared decides from the incoming EditStyleMessage and the current user's role whether "apply
 * to all" and "apply to filter" are offered, then calls Load to map the stored StyleMetaData onto
 * menu selections. Menu items call back into the Selected* setters, which keep IsSelected flags
 * and preview colors in step. On OK, CommitStyleData folds the selections into StyleData, and
 * SaveStyleChange writes it to one record, to the record type, or to every record a filter
 * matches, based on the Result set on the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public class EditStyleViewModel : ScreenViewModel<EditStyleMessage>, ISelectableColorHost
{
    /// <summary>
    /// Builds every menu list once. Each MenuItem carries a callback into the matching Selected*
    /// setter, so a pick in the UI runs the same setter logic as assigning the property from code.
    /// </summary>
    public EditStyleViewModel(
        IAnalytics analytics,
        ITemplateStorage storage,
        ILogger logger)
        : base(logger)
    {
        _analytics = analytics;
        Storage = storage;
        var colorSelected = new Action<MenuItem>(OnColorSelected);
        var iconSelected = new Action<MenuItem>(OnIconSelected);
        SelectableColors = SelectableIconsAndColors.GetSelectableColors(colorSelected, this, false);
        SelectableIcons = SelectableIconsAndColors.GetSelectableIcons(iconSelected);

        SelectableSymbolTypes = new List<MenuItem<SymbolType>>()
        {
            new(OnSymbolTypeSelected, SymbolType.Icon, StringResources.Icon, AppIcon.EmojiMemo)
            {
                Color = "#607D8B",
                Description = StringResources.EditStyle_IconDescription
            },
            new(OnSymbolTypeSelected, SymbolType.SimpleShape, StringResources.Shape, AppIcon.Diamond)
            {
                Color = "#607D8B",
                Description = StringResources.EditStyle_ShapeDescription
            },
        };

        // This runs before SelectableShapes is assigned. That order is safe because the Icon case
        // of InvalidateSymbolOptions only sets ShowSimpleShapeOptions to false, which is already
        // its value, so the shape-defaulting branch that reads SelectableShapes does not run.
        SelectedSymbolType = SelectableSymbolTypes.FirstOrDefault();

        // Produces one item per SimpleShapeType value. Its label is the enum name and its icon
        // comes from ToAppIcon, the same mapping CommitStyleData uses to store a shape as an icon
        // id.
        var selectableShapes = Enum.GetValues(typeof(SimpleShapeType))
            .OfType<SimpleShapeType>()
            .Select(s => new MenuItem<SimpleShapeType>(OnShapeSelected, s, s.ToString(), s.ToAppIcon()));

        SelectableShapes = selectableShapes.ToList();

        SelectableBorderSizes = Enum.GetValues(typeof(StrokeThicknessOption))
            .OfType<StrokeThicknessOption>()
            .Select(o => new MenuItem<StrokeThicknessOption>(OnBorderSizeSelected, o, o.ToDisplayText()))
            .ToList();

        SelectableScaleSizes = Enum.GetValues(typeof(ScaleSizeOption))
            .OfType<ScaleSizeOption>()
            .Select(o => new MenuItem<ScaleSizeOption>(OnScaleSizeSelected, o, o.ToDisplayText()))
            .ToList();

        SelectableLineStyles = Enum.GetValues(typeof(StrokeStyle))
            .OfType<StrokeStyle>()
            .Select(o => new MenuItem<StrokeStyle>(OnLineStyleSelected, o, o.ToDisplayText()))
            .ToList();
    }

    private void OnLineStyleSelected(MenuItem<StrokeStyle> obj)
    {
        SelectedLineStyle = obj;
    }

    public ITemplateStorage Storage { get; }

    /// <summary>
    /// Changing the symbol type re-runs InvalidateSymbolOptions, which switches between the icon
    /// picker and the shape options.
    /// </summary>
    public MenuItem<SymbolType> SelectedSymbolType
    {
        get => _selectedSymbolType;
        set
        {
            if (SetProperty(ref _selectedSymbolType, value))
            {
                foreach (var symbol in SelectableSymbolTypes)
                {
                    symbol.IsSelected = symbol == value;
                }

                InvalidateSymbolOptions();
            }
        }
    }

    public bool ShowIconSelector
    {
        get => _showIconSelector;
        set => SetProperty(ref _showIconSelector, value);
    }

    /// <summary>
    /// Turning shape mode on with no shape chosen fills in Circle. Only in that case are MediumThin
    /// and Large also filled in, and only where those are still null. IsScaleEditable is raised on
    /// every change because it depends on this flag.
    /// </summary>
    public bool ShowSimpleShapeOptions
    {
        get => _showSimpleShapeOptions;
        set
        {
            if (SetProperty(ref _showSimpleShapeOptions, value))
            {
                if (value && SelectedShape == null)
                {
                    SelectedShape = SelectableShapes.FirstOrDefault(s => s.Key == SimpleShapeType.Circle);

                    if (SelectedBorderSize == null)
                    {
                        SelectedBorderSize =
                            SelectableBorderSizes.FirstOrDefault(b => b.Key == StrokeThicknessOption.MediumThin);
                    }

                    if (SelectedScaleSize == null)
                    {
                        SelectedScaleSize =
                            SelectableScaleSizes.FirstOrDefault(s => s.Key == ScaleSizeOption.Large);
                    }
                }

                OnPropertyChanged(nameof(IsScaleEditable));
            }
        }
    }

    /// <summary>
    /// Marks only the chosen shape as selected. A null value clears every highlight.
    /// </summary>
    public MenuItem<SimpleShapeType> SelectedShape
    {
        get => _selectedShape;
        set
        {
            if (SetProperty(ref _selectedShape, value))
            {
                foreach (var shape in SelectableShapes)
                {
                    shape.IsSelected = shape == value;
                }
            }
        }
    }

    public IList<MenuItem<SymbolType>> SelectableSymbolTypes
    {
        get => _selectableSymbolTypes;
        set => SetProperty(ref _selectableSymbolTypes, value);
    }

    public List<MenuItem<SimpleShapeType>> SelectableShapes
    {
        get => _selectableShapes;
        set => SetProperty(ref _selectableShapes, value);
    }

    /// <summary>
    /// Besides highlighting the chosen icon, this tints it with the current color and re-evaluates
    /// whether the OK command can run.
    /// </summary>
    public MenuItem SelectedIcon
    {
        get => _selectedIcon;
        set
        {
            if (SetProperty(ref _selectedIcon, value))
            {
                // Highlight the selected menu item in the drop down menu
                foreach (var icon in SelectableIcons)
                {
                    icon.IsSelected = (value == icon);
                }

                // Since we can't overlay icons we need symbols that are icons to have the color and no border
                // so let's set the color on the icon so it matches the ok button. This will get
                // reset when the user selects a new color.
                if (SelectedColor is not null)
                {
                    value.Color = SelectedColor.Color;
                }

                _selectOkCommand.InvalidateCanExecute();
            }
        }
    }

    /// <summary>
    /// A non-null color also recolors every icon, shape and line-style item so their previews use
    /// the chosen color. A null value only clears the highlights and leaves the existing tints in
    /// place.
    /// </summary>
    public MenuItem SelectedColor
    {
        get => _selectedColor;
        set
        {
            if (SetProperty(ref _selectedColor, value))
            {
                foreach (var c in SelectableColors)
                {
                    c.IsSelected = (value == c);
                }

                if (value is not null)
                {
                    // Update the menu item icon colors so they match
                    foreach (var icon in SelectableIcons)
                    {
                        icon.Color = value.Color;
                    }

                    foreach (var shape in SelectableShapes)
                    {
                        shape.Color = value.Color;
                    }

                    foreach (var lineStyle in SelectableLineStyles)
                    {
                        lineStyle.Color = value.Color;
                    }
                }

                _selectOkCommand.InvalidateCanExecute();
            }
        }
    }

    /// <summary>
    /// Each Is*Editable flag reads one bit of PropertiesToEdit. The PropertiesToEdit setter raises
    /// change notifications for all of them, because they have no backing fields of their own.
    /// </summary>
    public bool IsColorEditable => PropertiesToEdit.HasFlag(StyleProperties.Color);
    public bool IsIconEditable => PropertiesToEdit.HasFlag(StyleProperties.Icon);
    public bool IsStrokeThicknessEditable => PropertiesToEdit.HasFlag(StyleProperties.StrokeThickness);
    public bool IsOpacityEditable => PropertiesToEdit.HasFlag(StyleProperties.Opacity);
    /// <summary>
    /// Scale also requires shape mode, which is why the ShowSimpleShapeOptions setter raises this
    /// property too.
    /// </summary>
    public bool IsScaleEditable => PropertiesToEdit.HasFlag(StyleProperties.Scale) && ShowSimpleShapeOptions;
    public bool IsLineStyleEditable => PropertiesToEdit.HasFlag(StyleProperties.LineStyle);

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    /// <summary>
    /// An unset scale reads as 1, so bindings never see null.
    /// </summary>
    public double Scale
    {
        get => _scale ?? 1;
        set => SetProperty(ref _scale, value);
    }

    public double? Opacity
    {
        get => _opacity;
        set
        {
            if (SetProperty(ref _opacity, value))
            {
                // The value is rounded to the nearest percent, so 0.999 shows as 100.
                OpacityPercent = value.HasValue ? (int)Math.Round(value.Value * 100) : null;
            }
        }
    }

    /// <summary>
    /// Example: Opacity 0.4 sets this to 40. In this setter Opacity has a value and rounds to 40,
    /// which equals the new value, so nothing is written back.
    /// </summary>
    public int? OpacityPercent
    {
        get => _opacityPercent;
        set
        {
            // Opacity and OpacityPercent update each other. The equality checks in SetProperty and
            // the rounding comparison below stop the loop.
            if (SetProperty(ref _opacityPercent, value))
            {
                if (!value.HasValue)
                {
                    Opacity = null;
                }
                else
                {
                    // The comparison uses the same rounding as the Opacity setter. Otherwise a
                    // value like 0.456 (shown as 46) would be rewritten to 0.46 just by echoing
                    // back into Opacity.
                    if (Opacity.HasValue)
                    {
                        var currentValue = (int) Math.Round(Opacity.Value * 100);
                        if (currentValue != value)
                        {
                            // Example: typing 55 while Opacity is 0.4 gives currentValue 40.
                            // Opacity becomes 0.55, and its setter sets OpacityPercent to 55
                            // again, which SetProperty ignores as unchanged.
                            Opacity = value.Value / 100.0;
                        }
                    }
                    else
                    {
                        Opacity = value.Value / 100.0;
                    }
                }
            }
        }
    }

    public double? StrokeThickness
    {
        get => _strokeThickness;
        set => SetProperty(ref _strokeThickness, value);
    }

    /// <summary>
    /// StyleData is the working copy of the style. It is replaced through with-expressions rather
    /// than mutated. Load sets it, CommitStyleData rebuilds it and SaveStyleChange writes it out.
    /// </summary>
    public StyleMetaData StyleData { get; private set; }

    public StyleProperties PropertiesToEdit
    {
        get => _propertiesToEdit;
        private set
        {
            if (SetProperty(ref _propertiesToEdit, value))
            {
                OnPropertyChanged(nameof(IsColorEditable));
                OnPropertyChanged(nameof(IsIconEditable));
                OnPropertyChanged(nameof(IsStrokeThicknessEditable));
                OnPropertyChanged(nameof(IsOpacityEditable));
                OnPropertyChanged(nameof(IsScaleEditable));
                OnPropertyChanged(nameof(IsLineStyleEditable));
            }
        }
    }

    /// <summary>
    /// Each command is created on first read and then reused.
    /// </summary>
    public AsyncRelayCommand CloseCommand
    {
        get => _closeCommand ??= new AsyncRelayCommand(Close);
    }

    public AsyncRelayCommand SelectOkCommand
    {
        get => _selectOkCommand ??= new AsyncRelayCommand(SelectOk);
    }

    public AsyncRelayCommand ShowIconPickerCommand
    {
        get => _showIconPickerCommand ??= new AsyncRelayCommand(ShowIconPicker);
    }

    public IList<MenuItem> SelectableColors
    {
        get => _selectableColors;
        internal set => SetProperty(ref _selectableColors, value);
    }

    public IList<MenuItem<StrokeStyle>> SelectableLineStyles
    {
        get => _selectableLineStyles;
        internal set => SetProperty(ref _selectableLineStyles, value);
    }

    public IList<MenuItem> SelectableIcons
    {
        get => _selectableIcons;
        internal set => SetProperty(ref _selectableIcons, value);
    }

    public AsyncRelayCommand ResetCommand
    {
        get => _resetCommand ??= new AsyncRelayCommand(Reset);
    }

    public bool ShowReset
    {
        get => _showReset;
        set => SetProperty(ref _showReset, value);
    }

    public IList<MenuItem<StrokeThicknessOption>> SelectableBorderSizes
    {
        get => _selectableBorderSizes;
        set => SetProperty(ref _selectableBorderSizes, value);
    }

    public MenuItem<StrokeThicknessOption> SelectedBorderSize
    {
        get => _selectedBorderSize;
        set
        {
            if (SetProperty(ref _selectedBorderSize, value))
            {
                OnPropertyChanged(nameof(BorderThickness));
            }
        }
    }

    /// <summary>
    /// Reads 0 when no border option is chosen. It is raised from the SelectedBorderSize setter
    /// because it has no backing field.
    /// </summary>
    public double BorderThickness => SelectedBorderSize?.Key.ToStrokeThickness() ?? 0;

    public IList<MenuItem<ScaleSizeOption>> SelectableScaleSizes
    {
        get => _selectableScaleSizes;
        set => SetProperty(ref _selectableScaleSizes, value);
    }

    /// <summary>
    /// Keeps Scale in step with the chosen size option. Clearing the option resets Scale to 1.0.
    /// </summary>
    public MenuItem<ScaleSizeOption> SelectedScaleSize
    {
        get => _selectedScaleSize;
        set
        {
            if (SetProperty(ref _selectedScaleSize, value))
            {
                Scale = value != null ? value.Key.ToScaleRatio() : 1.0;
            }
        }
    }

    public MenuItem<StrokeStyle> SelectedLineStyle
    {
        get => _selectedLineStyle;
        set => SetProperty(ref _selectedLineStyle, value);
    }

    public bool ShowSymbolType
    {
        get => _showSymbolType;
        set => SetProperty(ref _showSymbolType, value);
    }

    /// <summary>
    /// A null text falls back to the resource string. OnAppeared assigns "" when the user cannot
    /// save, and because that is not null, the label is blank rather than the default.
    /// </summary>
    public string ApplyAllText
    {
        get => _applyAllText ?? StringResources.EditTrait_ApplyToAll;
        set => SetProperty(ref _applyAllText, value);
    }

    /// <summary>
    /// Apply-to-all is hidden once the filter option is checked. The ApplyFilterSelected setter
    /// raises this property so the view re-reads it.
    /// </summary>
    public bool ShowApplyAll
    {
        get => _showApplyAll && !ApplyFilterSelected;
        set => SetProperty(ref _showApplyAll, value);
    }

    /// <summary>
    /// Checking the box does not set the field here. The permission check runs asynchronously, and
    /// until it succeeds the getter still returns false. Unchecking goes straight through
    /// SetProperty.
    /// </summary>
    public bool ApplyAllSelected
    {
        get => _applyAllSelected;
        set
        {
            if (value && !_applyAllSelected)
            {
                TryEnableApplyAllAsync().SafeFireAndForget(Logger);
            }
            else
            {
                if (SetProperty(ref _applyAllSelected, value))
                {
                    OnPropertyChanged(nameof(ShowApplyFilter));
                }
            }
        }
    }

    /// <summary>
    /// Runs fire-and-forget from the ApplyAllSelected setter, and errors are logged by
    /// SafeFireAndForget. If editing the template is refused, raising PropertyChanged with the
    /// unchanged false value makes the bound checkbox re-read the property and show as unchecked.
    /// </summary>
    private async Task TryEnableApplyAllAsync()
    {
        var canEdit = await ProjectTemplateGuards.EnsureCanEditTemplate(TryGetDataStorage()?.StorageInfo);
        if (!canEdit)
        {
            // Reset the checkbox back to unchecked since we can't edit
            OnPropertyChanged(nameof(ApplyAllSelected));
            return;
        }

        // SetProperty returns false if the field is already true, so a repeated successful check
        // raises no duplicate notifications.
        if (SetProperty(ref _applyAllSelected, true))
        {
            OnPropertyChanged(nameof(ShowApplyFilter));
        }
    }

    public bool ApplyFilterSelected
    {
        get => _applyFilterSelected;
        set
        {
            if (SetProperty(ref _applyFilterSelected, value))
            {
                OnPropertyChanged(nameof(ShowApplyAll));
            }
        }
    }

    /// <summary>
    /// Mirrors ShowApplyAll: the filter option is hidden while apply-to-all is checked, so at most
    /// one of the two choices is shown once either is picked.
    /// </summary>
    public bool ShowApplyFilter
    {
        get => _showApplyFilter && !ApplyAllSelected;
        set => SetProperty(ref _showApplyFilter, value);
    }

    private void OnScaleSizeSelected(MenuItem<ScaleSizeOption> obj)
    {
        SelectedScaleSize = obj;
    }

    private void OnBorderSizeSelected(MenuItem<StrokeThicknessOption> obj)
    {
        SelectedBorderSize = obj;
    }

    private void OnSymbolTypeSelected(MenuItem<SymbolType> selected)
    {
        SelectedSymbolType = selected;
    }

    private void OnShapeSelected(MenuItem<SimpleShapeType> selected)
    {
        SelectedShape = selected;
    }

    /// <summary>
    /// A null symbol type is treated as Icon. Any SymbolType value other than Icon or SimpleShape
    /// throws.
    /// </summary>
    private void InvalidateSymbolOptions()
    {
        switch (SelectedSymbolType?.Key ?? SymbolType.Icon)
        {
            case SymbolType.Icon:
                ShowIconSelector = true;
                ShowSimpleShapeOptions = false;
                break;
            case SymbolType.SimpleShape:
                ShowIconSelector = false;
                ShowSimpleShapeOptions = true;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// The IsBusy check drops a second OK press while a save is still running. The finally block
    /// clears the flag even when SaveAndClose throws.
    /// </summary>
    private async Task SelectOk()
    {
        if (IsBusy)
        {
            Logger.LogWarning("Already busy processing previous style change");
            return;
        }

        try
        {
            IsBusy = true;
            await SaveAndClose().ConfigureAwait(false); // Release the ViewModel context
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ShowIconPicker()
    {
        var iconPicker = new IconPickerMessage(SelectedIcon, SelectableIcons);
        await iconPicker.Show();
    }

    /// <summary>
    /// The Result is chosen with ApplyAll first, then ApplyFilter, then Ok. CommitStyleData must
    /// run first because SaveStyleChange writes StyleData as it stands at that point.
    /// </summary>
    public async Task SaveAndClose()
    {
        CommitStyleData();

        Message.Result = ApplyAllSelected
            ? EditStyleMessage.EditStyleResult.ApplyAll
            : ApplyFilterSelected
                ? EditStyleMessage.EditStyleResult.ApplyFilter
                : EditStyleMessage.EditStyleResult.Ok;

        await SaveStyleChange(Message).ConfigureAwait(false);

        TrackEvent();
    }

    /// <summary>
    /// The optional parameters exist for re-entry from the overwrite warning. checkOverride false
    /// skips the warning, overrideAll true also clears per-record styles, and matchingRecords
    /// passes along an already-searched list so it is not searched again.
    /// </summary>
    private async Task SaveStyleChange(
        EditStyleMessage msg,
        bool checkOverride = true,
        bool overrideAll = false,
        IReadOnlyList<Record> matchingRecords = null)
    {
        if (msg.Result == EditStyleMessage.EditStyleResult.Cancelled)
        {
            return;
        }

        var record = msg.OriginatingRecord;
        RecordType recordType = msg.OriginatingRecordType;
        // Without an originating record, only the apply-to-all path can proceed, because it writes
        // to the record type instead of to a record.
        if (record == null && !ApplyAllSelected)
        {
            Logger.LogInformation("No record available to save style change");
            return;
        }
        
        if (record == null && recordType == null)
        {
            Logger.LogInformation("No record type information to save style changes");
            return;
        }
        
        if (Storage == null)
        {
            Logger.LogError("Failed to find storage to look up record type for style save");
            return;
        }

        Logger.LogInformation($"Updating record style for '{record?.Name ?? recordType.Name}'");
        // From here on recordType is non-null: it comes either from the message or from the
        // record.
        recordType ??= record.RecordType;

        /* Update Existing Records */
        try
        {
            // Selected one of our Okay buttons that changes style data
            switch (msg.Result)
            {
                // The originating record gets StyleData even when no filter is present. The break
                // still falls through to the record update below.
                case EditStyleMessage.EditStyleResult.ApplyFilter:
                    if (record is not null)
                    {
                        record = record with { Style = StyleData };
                    }

                    if (msg.CurrentFilter is null)
                    {
                        Logger.LogError("No filter found to apply style to");
                        break;
                    }

                    await ApplyStyleToFilter(StyleData, msg.CurrentFilter, recordType);
                    break;
                // A reset stores null as the record's style.
                case EditStyleMessage.EditStyleResult.Reset:
                    Logger.LogInformation("Removing style override");
                    if (record is not null)
                    {
                        record = record with { Style = null };
                    }
                    break;

                // Only records other than the originating one that carry their own style trigger
                // the warning. Example: if the matches are only the originating record, or another
                // record whose Style is null, the count is 0 and the type is updated directly.
                case EditStyleMessage.EditStyleResult.ApplyAll:
                    if (checkOverride && record != null)
                    {
                        // The ??= stores the result back into matchingRecords, so the overrideAll
                        // pass further down reuses this list instead of searching again. A null
                        // result (no data storage) skips the warning and only the type style is saved.
                        var matches = matchingRecords ??= await SearchRecordsWithCustomStyles(recordType);
                        if (matches is not null && matches.Count(r => r.Id != record.Id && r.Style != null) > 0)
                        {
                            await UserNotification.ShowWarning(
                                string.Format(StringResources.EditStyle_OverwriteBodyFormat, recordType.Name),
                                StringResources.EditStyle_OverwriteTitle,
                                NotificationAction.ForAction(async () =>
                                {
                                    // "Change all" re-enters with overrideAll so the per-record
                                    // styles get cleared. It passes the list found above so no
                                    // second search is needed.
                                    await SaveStyleChange(msg, checkOverride: false, overrideAll: true, matchingRecords).ConfigureAwait(false);
                                }, StringResources.EditStyle_ChangeAll),
                                NotificationAction.ForAction(async () =>
                                {
                                    await SaveStyleChange(msg, checkOverride: false).ConfigureAwait(false);
                                }, StringResources.EditStyle_ChangeDefaultOnly),
                                NotificationAction.NoOp(StringResources.Cancel));

                            // Returns without saving. The save happens only if the user picks one
                            // of the warning's actions.
                            return;
                        }

                        // If none of the matching records have custom styles, we don't need to check
                    }

                    // Yes it's stupid we are calling the same function here, but we need to encapsulate it so we can
                    // call it again from the action so it doesn't give us the warning
                    Logger.LogInformation($"Applying updated style to all {recordType.Name} records");

                    // Remove that styleData from the passed in record, it will get applied when we save for reals
                    if (record != null)
                    {
                        // The new style goes on the record type. The originating record's own
                        // style is cleared and written below.
                        record = record with { Style = null };
                    }

                    recordType = recordType with { Style = StyleData };
                    await Storage.Update(recordType);

                    break;
                default:
                    // The plain OK path treats an empty or missing style as "no override" and
                    // stores null on the record.
                    var styleData = this.StyleData;
                    if (styleData == null || styleData == StyleMetaData.Empty) // Trigger reset
                    {
                        styleData = null;
                    }

                    if (record is not null)
                    {
                        record = record with { Style = styleData };
                    }

                    break;
            }


            // Finally send them back to the database
            if (record is not null)
            {
                // Every branch that keeps a record writes it here, once, after the switch.
                await Storage.Update(record);
            }

            // NOTE: We may not have this message info to check as we should be navigating away from this screen at this point
            msg.StyleToEdit = StyleData;

            // If we made any changes to records that didn't use custom styles, we should clear their custom stye overrides now
            // Updating them to use any new styles we may have created
            if (msg.Result == EditStyleMessage.EditStyleResult.ApplyAll && overrideAll)
            {
                // Only records whose Style is non-null are written, so records that already follow
                // the type style are not touched.
                Logger.LogInformation($"Overriding custom styles on existing {recordType.Name} records");

                // Ugh, stupid that we are checking for custom styles again in here
                matchingRecords ??= await SearchRecordsWithCustomStyles(recordType);
                if (matchingRecords is null || matchingRecords.Count == 0)
                {
                    return;
                }

                Logger.LogInformation($"Found {matchingRecords.Count} {recordType.Name} records. Removing any custom styles that may exist");
                foreach (var match in matchingRecords)
                {
                    if (match.Style is not null)
                    {
                        Logger.LogDebug($"Removing style data from {match.Name}");
                        
                        // Clear custom style override
                        await Storage.Update(match with { Style = null });
                    }
                }

                Logger.LogInformation($"Finished removing style data from {matchingRecords.Count} {recordType.Name} records");
            }

            Logger.LogDebug("Finished saving record style");
            // Hiding happens only after every write succeeds. An exception skips it, is logged by
            // the catch below, and leaves the screen open.
            if (Message != null)
            {
                await Message.Hide();
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to update record style");
        }
    }

    /// <summary>
    /// Narrows the filter to the record type, searches through the data storage, then writes the
    /// style to each match through Storage while showing a counter. Example: with 3 matches the
    /// status reads "1/3", "2/3", then "3/3".
    /// </summary>
    private async Task ApplyStyleToFilter(StyleMetaData style, RecordQuery filter, RecordType recordType)
    {
        var msg = await ProgressMessage.ShowAsync(
            StringResources.Style_ApplyingToFilter,
            isCancellable: true).ConfigureAwait(false);

        if (recordType != null)
        {
            // Replaces any record type filters already on the query with this single type.
            filter = filter with { RecordTypeFilters = [recordType.Id] };
        }

        var storage = TryGetDataStorage();
        if (storage == null)
        {
            Logger.LogError("Failed to apply style to filter because storage was not available");
            return;
        }

        var records = await storage.SearchRecords(filter);
        Logger.LogInformation($"Applying style to {records.Count} {recordType?.Name} record matches");
        msg.Status = string.Format(StringResources.EditStyle_ApplyingStyleFormat, records.Count);

        var current = 0;
        foreach (var record in records)
        {
            await Storage.Update(record with { Style = style });
            msg.Status = $"{++current}/{records.Count}";
        }

        _analytics.TrackEvent("Apply Style Filter");
        await msg.Hide().ConfigureAwait(false);
    }

    /// <summary>
    /// Storage may be a data storage itself or a template manager that hands one out. Anything else
    /// yields null, which every caller treats as "unavailable".
    /// </summary>
    private IDataStorage TryGetDataStorage()
    {
        return Storage switch
        {
            IDataStorage ds => ds,
            ITemplateManager tm => tm.GetDataStorage(),
            _ => null
        };
    }

    /// <summary>
    /// Returns null rather than an empty list when there is no data storage, so callers can tell
    /// "could not search" apart from "no matches".
    /// </summary>
    private async Task<IReadOnlyList<Record>> SearchRecordsWithCustomStyles(RecordType recordType)
    {
        var storage = TryGetDataStorage();
        if (storage == null)
        {
            Logger.LogWarning("Cannot search records for custom styles because data storage is not available");
            return null;
        }

        return await storage.SearchRecords(new RecordQuery
        {
            RecordTypeFilters = [recordType.Id],
            HasCustomStyle = true
        });
    }

    /// <summary>
    /// Later steps overwrite earlier ones, so the order matters. In shape mode the shape's icon
    /// replaces the chosen icon, and the size option replaces Scale. The StrokeThickness step runs
    /// after the shape border step and wins when both apply.
    /// </summary>
    public void CommitStyleData()
    {
        if (IsColorEditable && SelectedColor is not null)
        {
            // Setting a color also removes any Stroke value from the style.
            if (StyleData.Stroke is not null)
            {
                StyleData = StyleData with { Stroke = null };
            }

            StyleData = StyleData with { Color = SelectedColor.Color };
        }

        if (IsIconEditable && SelectedIcon is not null)
        {
            StyleData = StyleData with { Icon = (int)SelectedIcon.Icon };
        }

        // Have to do this before shape options as we set to '1' if this is a shape and it overwrites us
        if (IsScaleEditable &&
            !Equals(StyleData.Scale, Scale))
        {
            StyleData = StyleData with { Scale = Scale };
        }

        // In shape mode the shape is stored as an icon id, and a missing size or border option
        // stores null for that value.
        if (ShowSimpleShapeOptions)
        {
            if (IsIconEditable && SelectedShape is not null)
            {
                StyleData = StyleData with { Icon = (int)SelectedShape.Key.ToAppIcon() };
            }

            if (SelectedScaleSize is not null)
            {
                StyleData = StyleData with { Scale = SelectedScaleSize.Key.ToScaleRatio() };
            }
            else
            {
                StyleData = StyleData with { Scale = null };
            }

            if (SelectedBorderSize is not null)
            {
                StyleData = StyleData with { StrokeThickness = SelectedBorderSize.Key.ToStrokeThickness() };
            }
            else
            {
                StyleData = StyleData with { StrokeThickness = null };
            }
        }

        if (IsStrokeThicknessEditable)
        {
            // A thickness equal to the default of 3 is stored as null. Example: 3.0 becomes null
            // and 4.0 stays 4.0.
            StyleData = StyleData with { StrokeThickness = !Equals(StrokeThickness, (double)DefaultStrokeThickness) ? StrokeThickness : null };
        }

        if (IsLineStyleEditable)
        {
            // The line style enum is stored as its int value.
            StyleData = StyleData with { LineStyle = (int)SelectedLineStyle.Key };
        }

        if (IsOpacityEditable)
        {
            // Opacity within 0.01 of the 0.4 default is stored as null. Example: 0.405 becomes
            // null and 0.5 stays 0.5.
            StyleData = StyleData with { Opacity = Opacity != null && Math.Abs(Opacity.Value - DefaultOpacity) >= .01 ? Opacity : null };
        }
    }

    /// <summary>
    /// Saves an empty style through the Reset path. SaveStyleChange already hides the message on
    /// success, so the HasBeenHidden check avoids a second Hide.
    /// </summary>
    private async Task Reset()
    {
        Logger.LogInformation("Resetting record style");

        StyleData = StyleMetaData.Empty;
        Message.Result = EditStyleMessage.EditStyleResult.Reset;
        await SaveStyleChange(Message);
        if (Message != null && !Message.HasBeenHidden)
        {
            await Message.Hide();
        }

        TrackEvent();
    }

    private void OnIconSelected(MenuItem selectedIcon)
    {
        SelectedIcon = selectedIcon;
    }

    private void OnColorSelected(MenuItem selectedColor)
    {
        SelectedColor = selectedColor;
    }

    /// <summary>
    /// A user whose role cannot edit the template loses the apply-to-all option and its label. With
    /// no user available, the message's AllowApplyAll alone decides.
    /// </summary>
    public override async Task OnAppeared(EditStyleMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        var couldSave = true;
        var storage = TryGetDataStorage();
        var currentUser = storage?.CurrentUser;
        if (currentUser is not null)
        {
            if (!currentUser.Role.CanEditTemplate())
            {
                couldSave = false;
            }
        }
        else
        {
            Logger.LogWarning(
                "Storage wasn't available so we trust the Message contains the correct value for AllowApplyAll.");
        }

        ShowApplyAll = couldSave && Message.AllowApplyAll;
        ApplyAllText = couldSave
            ? Message.ApplyAllText
            : "";

        if (Message.CurrentFilter != null)
        {
            ShowApplyFilter = true;
        }
        else
        {
            ShowApplyFilter = false;
        }

        // Load runs after the apply-to-all and apply-to-filter flags are set, and it takes its
        // values from the message passed in.
        Load(message.PropertiesToEdit, message.StyleToEdit, message.AllowReset);
    }

    /// <summary>
    /// StyleData and PropertiesToEdit are set first because the steps below read them. A null style
    /// loads as StyleMetaData.Empty, so the later StyleData reads do not fail on null.
    /// </summary>
    public void Load(StyleProperties propertiesToEdit, StyleMetaData styleData, bool showReset = false)
    {
        if (styleData == null)
        {
            Logger.LogWarning("Style data was not delievered to load");
        }

        Logger.LogInformation($"Loading style editor {propertiesToEdit}");

        StyleData = styleData ?? StyleMetaData.Empty;
        PropertiesToEdit = propertiesToEdit;
        if (StyleData.Color != StyleMetaData.Empty.Color)
        {
            // Colors are matched by exact string equality. A stored color with no matching item is
            // added to the front of the list as a custom entry.
            SelectedColor = SelectableColors.FirstOrDefault(f => f.Color == StyleData.Color) ?? AddCustomColor(StyleData.Color);
        }

        if (StyleData.Icon != StyleMetaData.Empty.Icon)
        {
            SelectedIcon = SelectableIcons.FirstOrDefault(f => (int)f.Icon == StyleData.Icon) ?? AddCustomIcon(StyleData.Icon);
        }

        // Turning shape mode on before setting SelectedShape lets the ShowSimpleShapeOptions
        // setter fill in defaults first. The real shape from the icon then replaces the Circle
        // default.
        if (SelectedIcon?.Icon.IsShapeIcon() == true)
        {
            ShowSymbolType = true;
            ShowSimpleShapeOptions = true;
            ShowIconSelector = false;
            SelectedSymbolType = SelectableSymbolTypes.FirstOrDefault(f => f.Key == SymbolType.SimpleShape);
            var shapeType = SelectedIcon.Icon.ToShapeType();
            SelectedShape = SelectableShapes.FirstOrDefault(s => s.Key == shapeType);
        }
        else
        {
            if (IsStrokeThicknessEditable)
            {
                // Don't show very worth if it's not a simple shape
                ShowSymbolType = false;
            }
        }

        // Border options are matched by exact double equality. A stored thickness with no matching
        // option leaves SelectedBorderSize null, replacing any default set in shape mode.
        if (styleData?.StrokeThickness != null)
        {
            SelectedBorderSize = SelectableBorderSizes.FirstOrDefault(s =>
                Equals(s.Key.ToStrokeThickness(), styleData.StrokeThickness));
        }

        // A stored scale with no exact option falls back to Automatic when an icon is stored.
        // Otherwise it stays null.
        if (styleData?.Scale != null)
        {
            SelectedScaleSize = SelectableScaleSizes.FirstOrDefault(s =>
                Equals(s.Key.ToScaleRatio(), styleData.Scale));
            if (SelectedScaleSize == null)
            {
                if (styleData.Icon != StyleMetaData.Empty.Icon)
                {
                    // Default to just using the image size
                    SelectedScaleSize = SelectableScaleSizes.FirstOrDefault(s => s.Key == ScaleSizeOption.Automatic);
                }
            }
        }

        // A missing style selects the default StrokeStyle value.
        SelectedLineStyle =
            SelectableLineStyles.FirstOrDefault(s => s.Key == (styleData?.GetLineStyle() ?? default(StrokeStyle)));

        // These run last so the stored values win over values the option setters derived. For
        // example, choosing Automatic sets Scale to its ratio, and this line then restores
        // StyleData.Scale. A missing opacity starts at 0.4, which shows as 40.
        Opacity = StyleData.Opacity ?? DefaultOpacity;
        StrokeThickness = StyleData.StrokeThickness ?? DefaultStrokeThickness;
        Scale = StyleData.Scale ?? 1.0;
        ShowReset = showReset;
    }

    /// <summary>
    /// The label is the humanized enum name when the id is a defined AppIcon value. Otherwise it is
    /// "Custom (n)", for example "Custom (99999)" for an undefined id of 99999.
    /// </summary>
    public MenuItem AddCustomIcon(int icon)
    {
        var iconId = (AppIcon)icon;
        var s = Enum.IsDefined(typeof(AppIcon), icon) ? iconId.ToString().Humanize(LetterCasing.Title) : $"Custom ({icon})";
        var menuItem = new MenuItem(OnIconSelected, s, iconId);
        SelectableIcons.Insert(0, menuItem);
        // Assigning a new list instance lets SetProperty see a different reference and raise
        // change notification. Inserting into the existing list alone would not.
        SelectableIcons = new List<MenuItem>(SelectableIcons);
        return menuItem;
    }

    /// <summary>
    /// Uses the same insert-then-copy pattern as AddCustomIcon so bindings see the new color item
    /// at the front.
    /// </summary>
    public MenuItem AddCustomColor(string color)
    {
        var menuItem = new MenuItem(OnColorSelected, color: color, icon: AppIcon.PencilCircle);
        SelectableColors.Insert(0, menuItem);
        SelectableColors = new List<MenuItem>(SelectableColors);
        return menuItem;
    }

    /// <summary>
    /// The event is tracked before Result is set to Cancelled, so the logged Result is whatever the
    /// message held beforehand.
    /// </summary>
    private async Task Close()
    {
        TrackEvent();

        Message.Result = EditStyleMessage.EditStyleResult.Cancelled;
        await Message.Hide();
    }

    /// <summary>
    /// Every value is read null-conditionally, so this can run before a message is loaded or with
    /// nothing selected.
    /// </summary>
    private void TrackEvent()
    {
        _analytics?.TrackEvent(
            "Edit Style",
            new Dictionary<string, string>()
            {
                { "Result", Message?.Result.ToString() },
                { "Type", Message?.PropertiesToEdit.ToString()},
                { "ApplyAll", ApplyAllSelected.ToString() },
                { "IsShape", ShowSimpleShapeOptions.ToString() },
                { "Icon", SelectedIcon?.Icon.ToString() },
                { "icon-name", SelectedIcon?.Text },
                { "Color", SelectedColor?.Color },
            });
    }

    public static StyleProperties GetStyleProperties(IEnumerable<RecordTypeTrait> recordTypeTraits)
    {
        var traits = recordTypeTraits.Select(t => t.Trait);
        return GetStyleProperties(traits);
    }

    /// <summary>
    /// A null sequence gives IconSelectionOnly alone. Otherwise Color is always included, and each
    /// geospatial trait adds flags. Example: one Polygon trait and one Path trait give Color,
    /// StrokeThickness, LineStyle, Icon and Opacity. Traits that are all non-geospatial give Color
    /// plus IconSelectionOnly.
    /// </summary>
    public static StyleProperties GetStyleProperties(IEnumerable<Trait> traits)
    {
        if (traits == null)
        {
            // Default to a Geopsatial point for now
            return StyleProperties.IconSelectionOnly;
        }

        StyleProperties styleProperties = StyleProperties.Color;

        bool isGpsPoint = false;
        foreach (var trait in traits)
        {
            // Null entries in the sequence are skipped rather than treated as errors.
            if (trait == null)
            {
                continue;
            }

            if (trait.DataType == DataType.GeoSpatial)
            {
                isGpsPoint = true;
                // ValueType is cast to the nullable enum, and a null value falls to the else
                // branch, which adds Icon only.
                var valueType = (GeoSpatialValueTypes?)trait.ValueType;
                if (valueType != null)
                {
                    switch (valueType)
                    {
                        case GeoSpatialValueTypes.Point:
                            styleProperties |= StyleProperties.Icon; // Mostly used for annotation
                            break;
                        case GeoSpatialValueTypes.Line:
                            styleProperties |= StyleProperties.Icon;
                            styleProperties |= StyleProperties.Scale;
                            break;
                        case GeoSpatialValueTypes.Polygon:
                            styleProperties |= StyleProperties.StrokeThickness;
                            styleProperties |= StyleProperties.LineStyle;
                            styleProperties |= StyleProperties.Icon;
                            break;
                        case GeoSpatialValueTypes.PolyArea:
                            styleProperties |= StyleProperties.Opacity;
                            styleProperties |= StyleProperties.StrokeThickness;
                            styleProperties |= StyleProperties.LineStyle;
                            styleProperties |= StyleProperties.Icon;
                            break;
                        case GeoSpatialValueTypes.Path:
                            styleProperties |= StyleProperties.StrokeThickness;
                            styleProperties |= StyleProperties.Opacity;
                            break;
                        default:
                            styleProperties |= StyleProperties.Icon;
                            break;
                    }
                }
                else
                {
                    styleProperties |= StyleProperties.Icon;
                }
            }
        }

        // Default it to allow icon selection for GPS points because they all traits are null
        // We want to force the user to pick one style or the other but if we haven't loaded any geospatial
        // traits, probably because the record type isn't loaded, then we just want to show something
        if (isGpsPoint == false)
        {
            styleProperties |= StyleProperties.IconSelectionOnly;
        }

        return styleProperties;
    }

    /// <summary>
    /// These defaults fill empty fields in Load and mark "unchanged" values that CommitStyleData
    /// stores as null.
    /// </summary>
    public const double DefaultOpacity = 0.4;
    public const int DefaultStrokeThickness = 3;
    private readonly IAnalytics _analytics;
    private bool _applyAllSelected;
    private string _applyAllText;
    private bool _applyFilterSelected;
    private AsyncRelayCommand _closeCommand;
    private bool _isBusy;
    private double? _opacity;
    private AsyncRelayCommand _resetCommand;
    private AsyncRelayCommand _selectOkCommand;
    private AsyncRelayCommand _showIconPickerCommand;
    private double? _scale;
    private IList<MenuItem> _selectableColors;
    private IList<MenuItem<StrokeStyle>> _selectableLineStyles;
    private IList<MenuItem> _selectableIcons;
    private IList<MenuItem<StrokeThicknessOption>> _selectableBorderSizes;
    private IList<MenuItem<ScaleSizeOption>> _selectableScaleSizes;
    private List<MenuItem<SimpleShapeType>> _selectableShapes;
    private IList<MenuItem<SymbolType>> _selectableSymbolTypes;
    private MenuItem _selectedColor;
    private MenuItem<ScaleSizeOption> _selectedScaleSize;
    private MenuItem<StrokeStyle> _selectedLineStyle;
    private MenuItem _selectedIcon;
    private bool _showApplyAll;
    private bool _showApplyFilter;
    private bool _showIconSelector;
    private bool _showSimpleShapeOptions;
    /// <summary>
    /// ShowReset starts true, and Load overwrites it from the message's AllowReset.
    /// </summary>
    private bool _showReset = true;
    private double? _strokeThickness;
    private int? _opacityPercent;
    private StyleProperties _propertiesToEdit;
    private MenuItem<StrokeThicknessOption> _selectedBorderSize;
    private MenuItem<SimpleShapeType> _selectedShape;
    /// <summary>
    /// ShowSymbolType starts true. Load hides it only for non-shape icons when stroke thickness is
    /// editable.
    /// </summary>
    private bool _showSymbolType = true;
    private MenuItem<SymbolType> _selectedSymbolType;
}
