/*
 * Provides a modal color picker screen that returns its result on the message. The caller may
 * preset Color, and SelectOk writes the chosen value back into Message.Color before hiding. The
 * message forwards lifecycle events and URI query parameters to the view model. Inside the view
 * model, the hex Color string and the R, G and B channels are kept in sync in both directions.
 * _suppressUpdates stops the two update paths from re-entering each other. Color is checked by a
 * nested validation attribute, and the OK command stays disabled while it has errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class ColorPickerMessage : ScreenChangeMessage<ColorPickerViewModel>, IRoutableScreenRequest {
    /// <summary>
    /// The routing name for ColorPicker
    /// </summary>
    public string RouteName {
        get;
    } = "ColorPicker";

    public ColorPickerMessage() : base(ViewContext.None) {
        Type = ScreenRequestType.Show;
        Animation = AnimationType.Modal;
    }

    /// <summary>
    /// Serves as both input and output. It is read when the picker appears and overwritten with the
    /// normalized hex string on OK; Cancel leaves it unchanged.
    /// </summary>
    public string Color { get; set; }

    NameValueCollection _query;

    private ColorPickerMessage(Uri uri) : base(uri) {
        // no op
    }

    /// <summary>
    /// Creates a message using the given URI.
    /// </summary>
    /// <param name="uri">The URI to create the message with</param>
    /// <returns>The created message</returns>
    public static ColorPickerMessage Create(Uri uri) {
        return new ColorPickerMessage(uri);
    }

    /// <summary>
    /// Handles the given query parameters by adding them to the current message.
    /// </summary>
    /// <param name="parameters">The dictionary with parameter names mapped to parameter values</param>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters) {
        var query = new NameValueCollection();
        foreach (var kvp in parameters) {
            query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }

        _query = query;
        HandleQueryParameters(query);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow) {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null) {
            ViewModel.HandleQueryParameters(_query);
        }
        // Pending query parameters are applied once and then dropped, so a reshow does not apply
        // them again.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow) {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost) {
        if (ViewModel != null) {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs) {
        if (ViewModel != null) {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // If the view model sets Cancel, the screen stays shown and the base handler is
            // skipped.
            if (cancelEventArgs.Cancel) {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection) {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}

public class ColorPickerViewModel : ScreenViewModel<ColorPickerMessage> {

    AsyncRelayCommand _cancelCommand;

    // We strongly type it as string so that strings will be converted to Color without another converter needed
    // in WPF.  If we use Color here, then we would need to add a converter in WPF to convert those values to a Color.
    string _color;

    AsyncRelayCommand _selectOkCommand;

    private double _r;
    private double _g;
    private double _b;
    /// <summary>
    /// Alpha from the last parsed hex value, or null when that value had none. UpdateHexFromRgb
    /// uses it to choose between the #AARRGGBB and #RRGGBB output forms.
    /// </summary>
    int? _alpha;

    /// <summary>
    /// Set while one direction of the sync is writing the other. Setting R inside UpdateRgbFromHex
    /// therefore does not rebuild Color, and setting Color inside UpdateHexFromRgb does not parse
    /// the channels again.
    /// </summary>
    bool _suppressUpdates;

    public AsyncRelayCommand CancelCommand => _cancelCommand ??= new AsyncRelayCommand(Cancel);

    public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk, CanSelectOk);

    [ColorValidation]
    public string Color {
        get => _color;
        set {
            // On each real change, the OK command's availability, FormattedColor and the channels
            // are all refreshed.
            if (SetProperty(ref _color, value, true)) {
                SelectOkCommand.InvalidateCanExecute();
                OnPropertyChanged(nameof(FormattedColor));
                UpdateRgbFromHex();
            }
        }
    }

    public double R {
        get => _r;
        set {
            if (SetProperty(ref _r, value)) {
                UpdateHexFromRgb();
            }
        }
    }

    public double G {
        get => _g;
        set {
            if (SetProperty(ref _g, value)) {
                UpdateHexFromRgb();
            }
        }
    }

    public double B {
        get => _b;
        set {
            if (SetProperty(ref _b, value)) {
                UpdateHexFromRgb();
            }
        }
    }

    public string FormattedColor => GetFormattedColor(Color);


    void UpdateHexFromRgb() {
        if (_suppressUpdates)
            return;
        _suppressUpdates = true;
        try {
            // Each channel is rounded and written as two uppercase hex digits. For example,
            // R=255.4, G=128.6, B=0 with no alpha gives "#FF8100", and with an alpha of 128 it
            // gives "#80FF8100".
            var r = (int) Math.Round(_r);
            var g = (int) Math.Round(_g);
            var b = (int) Math.Round(_b);
            Color = _alpha.HasValue ? $"#{_alpha.Value:X2}{r:X2}{g:X2}{b:X2}" : $"#{r:X2}{g:X2}{b:X2}";
        } finally {
            _suppressUpdates = false;
        }
    }

    void UpdateRgbFromHex() {
        if (_suppressUpdates)
            return;
        // Text that cannot be parsed leaves the channels and alpha at their last values, so a
        // half-typed hex does not reset them.
        var argb = ColorUtils.GetARGBFromHex(_color);
        if (argb is null)
            return;
        _suppressUpdates = true;
        try {
            _alpha = argb.Value.A;
            R = argb.Value.R;
            G = argb.Value.G;
            B = argb.Value.B;
        } finally {
            _suppressUpdates = false;
        }
    }

    /// <summary>
    /// Only adds a leading '#', so "FF8100" becomes "#FF8100". Null, empty or whitespace input is
    /// returned unchanged.
    /// </summary>
    string GetFormattedColor(string color) {
        if (string.IsNullOrWhiteSpace(color)) {
            return color;
        }

        if (!color.StartsWith("#")) {
            return $"#{color}";
        }

        return color;
    }

    /// <summary>
    /// Checks run in order: empty, then longer than nine characters (the length of "#AARRGGBB"),
    /// then a parse attempt. A parse that throws gets its own message, and null means the value is
    /// valid.
    /// </summary>
    string GetValidationError(string value) {
        if (string.IsNullOrEmpty(value)) {
            return Properties.StringResources.ColorPicker_HexCannotBeEmpty;
        }

        if (value.Length > 9) {
            return Properties.StringResources.ColorPicker_InvalidHexColor;
        }

        try {
            if (ColorUtils.GetARGBFromHex(value) is null) {
                return Properties.StringResources.ColorPicker_InvalidHexColor;
            }
        } catch (Exception) {
            return Properties.StringResources.ColorPicker_UnableToParseColor;
        }

        return null;
    }


    public override async Task OnAppeared(ColorPickerMessage message) {
        await base.OnAppeared(message);
        _selectOkCommand.InvalidateCanExecute();

        // A caller-supplied color wins; otherwise the picker opens on the default value. Setting
        // Color also fills the channels.
        if (Message.Color != null) {
            Color = message.Color;
        } else {
            Color = "#EC7600";
        }
    }

    async Task Cancel() {
        await Message.TryHide().ConfigureAwait(false);
    }

    /// <summary>
    /// Disabled while Color has validation errors or before a message is attached, because SelectOk
    /// writes to Message.
    /// </summary>
    bool CanSelectOk() {
        if (PropertyHasErrors(nameof(Color))) {
            return false;
        }

        return Message != null;
    }

    /// <summary>
    /// The value goes through FormattedColor and the parser to be normalized, so "ff8100" comes
    /// back as "#FF8100". If parsing fails, the raw Color text is returned as it is.
    /// </summary>
    Task SelectOk() {
        var argb = ColorUtils.GetARGBFromHex(FormattedColor);
        if (argb is not null) {
            Message.Color = argb.Value.A is not null
                ? $"#{argb.Value.A.Value:X2}{argb.Value.R:X2}{argb.Value.G:X2}{argb.Value.B:X2}"
                : $"#{argb.Value.R:X2}{argb.Value.G:X2}{argb.Value.B:X2}";
        } else {
            Message.Color = Color;
        }

        return Message.Hide();
    }


    /// <summary>
    /// Defers to GetValidationError. Anything that is not on a ColorPickerViewModel passes, and
    /// errors are attached to the validated member's name.
    /// </summary>
    sealed class ColorValidationAttribute : ValidationAttribute {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext) {
            if (validationContext.ObjectInstance is not ColorPickerViewModel viewModel) {
                return ValidationResult.Success;
            }

            string error = viewModel.GetValidationError(value as string);
            if (string.IsNullOrWhiteSpace(error)) {
                return ValidationResult.Success;
            }
            return new ValidationResult(error, [validationContext.MemberName]);
        }
    }
}
