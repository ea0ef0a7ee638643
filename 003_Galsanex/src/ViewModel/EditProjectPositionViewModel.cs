/*
 * Lets the user type a latitude and longitude as text, checks both, and stores the pair for the
 * project through the project manager. Both text properties use the same validation attribute,
 * which picks the 90 or 180 degree limit from the member name. That attribute, CanSave, Save and
 * IsSwapSuggested all read the text through TryParseCoordinate. OnAppeared fills the fields from
 * the message. Save writes the parsed values, marks the message as saved and hides the screen; on
 * failure it shows an error toast with a retry.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public partial class EditProjectPositionViewModel : ScreenViewModel<EditProjectPositionMessage>
{
    /// <summary>
    /// Latitude is limited to ±90 degrees and longitude to ±180, and the parser and the validator
    /// use these same bounds.
    /// </summary>
    private const double MaxLatitude = 90;

    private const double MaxLongitude = 180;

    private readonly IProjectManager _projectManager;

    public EditProjectPositionViewModel(IProjectManager projectManager, ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<EditProjectPositionViewModel>())
    {
        _projectManager = projectManager;
    }

    [ObservableProperty]
    public partial string? Title { get; private set; }

    /// <summary>
    /// Each change re-raises IsSwapSuggested and re-queries SaveCommand, so the hint and the button
    /// follow the text.
    /// </summary>
    [ObservableProperty]
    [ProjectPositionCoordinateValidation]
    [NotifyDataErrorInfo]
    [NotifyPropertyChangedFor(nameof(IsSwapSuggested))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string? LatitudeText { get; set; }

    [ObservableProperty]
    [ProjectPositionCoordinateValidation]
    [NotifyDataErrorInfo]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string? LongitudeText { get; set; }

    /// <summary>
    /// While true, CanSave returns false and the button shows the saving text, which blocks a
    /// second save during the await.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveButtonText))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool IsSaving { get; private set; }

    public string SaveButtonText => IsSaving ? StringResources.ProjectPosition_Saving : StringResources.Save;

    /// <summary>True when the latitude box could only be a longitude, suggesting coordinates in the wrong order.</summary>
    public bool IsSwapSuggested => TryParseCoordinate(LatitudeText, MaxLatitude) is null && TryParseCoordinate(LatitudeText, MaxLongitude) is not null;

    [RelayCommand]
    public void Swap()
    {
        // Both values are read before either is written, or the first assignment would overwrite
        // the value the second needs; each assignment runs validation again.
        var latitude = LongitudeText;
        var longitude = LatitudeText;
        LatitudeText = latitude;
        LongitudeText = longitude;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task Save()
    {
        var latitude = TryParseCoordinate(LatitudeText, MaxLatitude);
        var longitude = TryParseCoordinate(LongitudeText, MaxLongitude);
        // If either value fails to parse, nothing is saved and ValidateAllProperties puts the
        // error messages on the fields.
        if (latitude is null || longitude is null)
        {
            ValidateAllProperties();
            return;
        }

        IsSaving = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property and message
            // updates that follow run where the await began.
            await _projectManager.UpdateProjectLocation(Message.StorageInfo, latitude.Value, longitude.Value).ConfigureAwait(true);

            Message.Saved = true;
            await ToastNotification.ShowSuccess(StringResources.ProjectPosition_Saved).ConfigureAwait(true);
            // Hiding is not awaited; a failure there is only logged, and Saved is already true by
            // then.
            Message.TryHide().SafeFireAndForget(Logger);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to save the project position");
            // The retry action executes SaveCommand again, which parses the current field text
            // rather than the values that failed.
            await ToastNotification.ShowError(StringResources.ProjectPosition_SaveFailed, notificationAction: NotificationAction.ForAction(() => SaveCommand.Execute(null), StringResources.Retry)).ConfigureAwait(true);
        }
        finally
        {
            IsSaving = false;
        }
    }

    private bool CanSave()
    {
        return !IsSaving && TryParseCoordinate(LatitudeText, MaxLatitude) is not null && TryParseCoordinate(LongitudeText, MaxLongitude) is not null;
    }

    [RelayCommand]
    public Task Close()
    {
        return Message.TryHide();
    }

    public override Task OnAppeared(EditProjectPositionMessage message)
    {
        // Both coordinates must be present; with only one, the title offers to set a position and
        // the fields are left as they are.
        var hasLocation = message.CurrentLatitude.HasValue && message.CurrentLongitude.HasValue;
        Title = hasLocation ? StringResources.ProjectPosition_EditPosition : StringResources.ProjectPosition_SetPosition;

        if (hasLocation)
        {
            // Invariant formatting writes a dot decimal separator, which TryParseCoordinate tries
            // first, so the text parses back to the same value.
            LatitudeText = message.CurrentLatitude.Value.ToString(CultureInfo.InvariantCulture);
            LongitudeText = message.CurrentLongitude.Value.ToString(CultureInfo.InvariantCulture);
        }

        return Task.CompletedTask;
    }

    /// <summary>Parses a coordinate in decimal degrees, trimming whitespace, accepting a typographic minus and using the invariant culture before the local one.</summary>
    /// <returns>The coordinate, or null if it is missing, is not a number, or lies beyond <paramref name="absoluteLimit"/>.</returns>
    internal static double? TryParseCoordinate(string? text, double absoluteLimit)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Some keyboards produce a typographic minus; normalize it before parsing.
        text = text.Trim().Replace('−', '-');

        const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
        // Float allows no thousands separator, so under a culture with a comma decimal "12,5"
        // fails the invariant parse and the current culture then gives 12.5.
        if (!double.TryParse(text, styles, CultureInfo.InvariantCulture, out var value) && !double.TryParse(text, styles, CultureInfo.CurrentCulture, out value))
        {
            return null;
        }

        // Rejects infinities, NaN (the comparison is false for it) and anything past the limit:
        // "95" gives null as a latitude but 95 as a longitude.
        return double.IsFinite(value) && Math.Abs(value) <= absoluteLimit ? value : null;
    }

    private sealed class ProjectPositionCoordinateValidationAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            // Any member other than LatitudeText gets the longitude limit.
            var isLatitude = validationContext.MemberName == nameof(LatitudeText);
            var absoluteLimit = isLatitude ? MaxLatitude : MaxLongitude;

            if (value is not string { Length: > 0 } text || string.IsNullOrWhiteSpace(text))
            {
                var required = isLatitude ? StringResources.ProjectPosition_LatitudeRequired : StringResources.ProjectPosition_LongitudeRequired;
                return Fail(required, validationContext);
            }

            // With double.MaxValue as the limit only the format is checked, so a well-formed but
            // too-large value falls to the range message below.
            if (TryParseCoordinate(text, double.MaxValue) is null)
            {
                return Fail(StringResources.ProjectPosition_NotANumber, validationContext);
            }

            if (TryParseCoordinate(text, absoluteLimit) is null)
            {
                var outOfRange = isLatitude ? StringResources.ProjectPosition_LatitudeOutOfRange : StringResources.ProjectPosition_LongitudeOutOfRange;
                return Fail(outOfRange, validationContext);
            }

            return ValidationResult.Success;
        }

        private static ValidationResult Fail(string message, ValidationContext validationContext)
        {
            // Naming the member attaches the error to that field alone.
            return new ValidationResult(message, [validationContext.MemberName]);
        }
    }
}
