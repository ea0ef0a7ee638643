/*
 * Holds the editable settings for automatic capture by time, distance or both, and stores them
 * through the map's storage. MinDistance is shown in the map's unit system: feet for imperial,
 * otherwise the unit the GeoDistance constructor takes. Storage keeps the "capture_meters" value
 * in meters, so Load converts on the way in and GetMinCaptureDistance on the way out. Load fills
 * the values, mode flags and Saved* snapshots once. CanSave compares the snapshots with the
 * current values to enable the save command. Save writes only the settings the chosen mode uses,
 * refreshes the snapshots and SavedMethod, then raises Saved.
 */
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using CommunityToolkit.Mvvm.Input;
using Galsanex.ViewModel.Map;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Gis.Units;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel
{
    public class AutomatedCaptureSettingsViewModel(IEditableMapViewModel map) : ViewModelBase
    {
        private RelayCommand _clearDistanceCommand;
        private RelayCommand _clearTimeCommand;
        private RelayCommand _decrementCommand;
        private RelayCommand _decrementDistanceCommand;
        private RelayCommand _decrementTimeCommand;
        private RelayCommand _incrementCommand;
        private RelayCommand _incrementDistanceCommand;
        private RelayCommand _incrementTimeCommand;
        /// <summary>
        /// While false, Value and the Increment and Decrement commands act on SecondsInterval, and
        /// that includes the combined distance-and-time mode.
        /// </summary>
        private bool _isDistance;
        private bool _isDistanceAndTime;
        private double? _minDistance;

        private bool _isTime = true;

        private RelayCommand _saveCommand;

        private int? _secondsInterval;
        private bool _showCaptureSettings;
        private string _statusText;
        private bool _supportsTimeOrDistanceCriteria = true;
        private RelayCommand _toggleVisibilityCommand;
        public IEditableMapViewModel Map { get; } = map;

        public UnitSystem Units => Map.Units;

        public IDataStorage Storage => Map.Storage;

        /// <summary>
        /// Clamps input to 0..999 in display units. A value such as 1200 stores 999, and the clamp
        /// branches bypass SetProperty, so they raise notifications even when 999 was already held.
        /// A null passes to SetProperty, because lifted comparisons with null are false. Each
        /// accepted value re-queries the save command and refreshes Value, which reads this field
        /// in distance mode.
        /// </summary>
        public double? MinDistance
        {
            get => _minDistance;
            set
            {
                if (value < 0)
                {
                    _minDistance = 0;

                    OnPropertyChanged();
                    // The save command may not exist yet; the extension then does nothing.
                    _saveCommand.InvalidateCanExecute();
                    OnPropertyChanged(nameof(Value));
                }
                else if (value > 999)
                {
                    _minDistance = 999;

                    OnPropertyChanged();
                    _saveCommand.InvalidateCanExecute();
                    OnPropertyChanged(nameof(Value));
                }
                else if (SetProperty(ref _minDistance, value))
                {
                    _saveCommand.InvalidateCanExecute();
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        /// <summary>
        /// Same clamping pattern as MinDistance with a 0..300 range, so -5 becomes 0 and 400
        /// becomes 300.
        /// </summary>
        public int? SecondsInterval
        {
            get => _secondsInterval;
            set
            {
                if (value < 0)
                {
                    _secondsInterval = 0;

                    OnPropertyChanged();
                    _saveCommand.InvalidateCanExecute();
                    OnPropertyChanged(nameof(Value));
                }
                else if (value > 300)
                {
                    _secondsInterval = 300;

                    OnPropertyChanged();
                    _saveCommand.InvalidateCanExecute();
                    OnPropertyChanged(nameof(Value));
                }
                else if (SetProperty(ref _secondsInterval, value))
                {
                    _saveCommand.InvalidateCanExecute();
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        /// <summary>
        /// Snapshot of the last saved or loaded distance; CanSave compares its Meters with
        /// MinDistance.
        /// </summary>
        public GeoDistance? SavedDistance { get; private set; }

        /// <summary>
        /// Snapshot of the last saved or loaded interval; CanSave compares it with SecondsInterval.
        /// </summary>
        public int? SavedSeconds { get; private set; }

        /// <summary>
        /// Set at the end of Load, after which later Load calls return without reading storage.
        /// </summary>
        public bool Loaded { get; private set; }

        public bool ShowCaptureSettings
        {
            get => _showCaptureSettings;
            set => SetProperty(ref _showCaptureSettings, value);
        }

        public bool SupportsTimeOrDistanceCriteria
        {
            get => _supportsTimeOrDistanceCriteria;
            set => SetProperty(ref _supportsTimeOrDistanceCriteria, value);
        }

        /// <summary>
        /// Unit label for the distance field, matching how Load and GetMinCaptureDistance interpret
        /// MinDistance.
        /// </summary>
        public string DistanceUnits => Map.Units == UnitSystem.Imperial
            ? Unit.Feet.ShortDisplay
            : Unit.Meter.ShortDisplay;

        /// <summary>
        /// Each command is created on first access and then reused.
        /// </summary>
        public RelayCommand DecrementDistanceCommand =>
            _decrementDistanceCommand ??= new RelayCommand(DecrementDistance);

        public RelayCommand ClearDistanceCommand => _clearDistanceCommand ??= new RelayCommand(ClearDistance);

        public RelayCommand IncrementDistanceCommand =>
            _incrementDistanceCommand ??= new RelayCommand(IncrementDistance);

        public RelayCommand DecrementTimeCommand => _decrementTimeCommand ??= new RelayCommand(DecrementTime);

        public RelayCommand ClearTimeCommand => _clearTimeCommand ??= new RelayCommand(ClearTime);

        public RelayCommand IncrementTimeCommand => _incrementTimeCommand ??= new RelayCommand(IncrementTime);

        public RelayCommand ToggleVisibilityCommand => _toggleVisibilityCommand ??= new RelayCommand(ToggleVisibility);

        /// <summary>
        /// Enablement comes from CanSave; the value setters, Save and Load call
        /// InvalidateCanExecute so bindings re-query it.
        /// </summary>
        public RelayCommand SaveCommand => _saveCommand ??= new RelayCommand(RunSave, CanSave);

        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

        /// <summary>
        /// The mode flags are independent; setting one never clears another. When distance mode
        /// turns on, _isDistance is already true, so Value routes to MinDistance and the current
        /// SecondsInterval is copied there. For example, 30 seconds becomes a distance of 30,
        /// within the 0..999 clamp.
        /// </summary>
        public bool IsDistance
        {
            get => _isDistance;

            set
            {
                if (SetProperty(ref _isDistance, value))
                {
                    if (value)
                        Value = SecondsInterval;
                }
            }
        }

        /// <summary>
        /// When turned on with IsDistance false, Value sends MinDistance to SecondsInterval,
        /// truncated to int (7.9 gives 7) and clamped to 0..300. If IsDistance is still true,
        /// MinDistance is written back to itself.
        /// </summary>
        public bool IsTime
        {
            get => _isTime;

            set
            {
                if (SetProperty(ref _isTime, value))
                {
                    if (value)
                        Value = MinDistance;
                }
            }
        }

        public bool IsDistanceAndTime
        {
            get => _isDistanceAndTime;
            set => SetProperty(ref _isDistanceAndTime, value);
        }

        /// <summary>
        /// One editor value that follows IsDistance: it is the distance when that flag is set,
        /// otherwise the seconds widened to double. Writing in time mode truncates toward zero, so
        /// 4.6 stores 4. The final notification fires even if the target setter already raised one
        /// or ignored an unchanged value.
        /// </summary>
        public double? Value
        {
            get => IsDistance
                ? MinDistance
                : (SecondsInterval == null ? null : SecondsInterval.Value);

            set
            {
                if (IsDistance)
                    MinDistance = value;
                else if (value == null)
                    SecondsInterval = null;
                else
                    SecondsInterval = (int)value.Value;

                OnPropertyChanged(nameof(Value));
            }
        }

        public RelayCommand IncrementCommand => _incrementCommand ??= new RelayCommand(Increment);

        public RelayCommand DecrementCommand => _decrementCommand ??= new RelayCommand(Decrement);

        public CaptureMethod? SavedMethod { get; private set; }

        /// <summary>
        /// True unless the saved method is Manual and no mode flag is set. A null SavedMethod, as
        /// before Load, also counts as automatic.
        /// </summary>
        public bool IsAuto =>
            SavedMethod != CaptureMethod.Manual
            || IsDistance || IsDistanceAndTime || IsTime;

        /// <summary>
        /// Imperial values are taken as feet; others go to the GeoDistance constructor, the same
        /// one Load uses for stored meters. Returns null when no distance is entered.
        /// </summary>
        public GeoDistance? GetMinCaptureDistance()
        {
            if (!MinDistance.HasValue)
                return null;

            return Units == UnitSystem.Imperial
                ? new GeoDistance() { Feet = MinDistance.Value }
                : new GeoDistance(MinDistance.Value);
        }

        public async Task Save()
        {
            // Converted once so that the stored meters and SavedDistance agree.
            var minDistance = GetMinCaptureDistance();

            // Each setting is written only for the modes that use it, so a time-only save leaves
            // the stored "capture_meters" value untouched.
            if (IsDistance || IsDistanceAndTime)
                await Storage.SaveSettingAsync(
                    "capture_meters",
                    null,
                    minDistance?.Meters);

            if (IsTime || IsDistanceAndTime)
                await Storage.SaveSettingAsync(
                    "capture_seconds",
                    null,
                    SecondsInterval);

            // Snapshots follow the same rule: a time-only save keeps the old SavedDistance, so an
            // edited distance can still enable saving.
            if (!IsTime)
                SavedDistance = minDistance;

            if (!IsDistance)
                SavedSeconds = SecondsInterval;

            CaptureMethod _saveMethod;

            // Flags are checked in priority order, so with IsTime and IsDistance both set, Time is
            // saved.
            if (IsTime)
                _saveMethod = CaptureMethod.Time;
            else if (IsDistance)
                _saveMethod = CaptureMethod.Distance;
            else if (IsDistanceAndTime)
                _saveMethod = CaptureMethod.DistanceAndTime;
            else
                _saveMethod = CaptureMethod.Manual;

            // Hidden settings override every flag and save Manual.
            if (!ShowCaptureSettings)
                _saveMethod = CaptureMethod.Manual;

            await Storage.SaveSettingAsync(
                "capture_method",
                null,
                _saveMethod);

            // Reached only after every await completes; if a storage write throws, SavedMethod and
            // the Saved event are skipped.
            SavedMethod = _saveMethod;
            _saveCommand?.InvalidateCanExecute();
            Saved?.Invoke(this, EventArgs.Empty);
        }

        public async Task Load()
        {
            if (Loaded)
                return;

            var distance = await Storage.GetSetting<double?>("capture_meters");

            // Imperial converts stored meters to feet and leaves MinDistance untouched when
            // nothing is stored, while the metric branch assigns it even when it is null.
            if (Units == UnitSystem.Imperial)
            {
                if (distance.HasValue)
                    MinDistance = new GeoDistance(distance.Value).Feet;
            }
            else
            {
                MinDistance = distance;
            }

            SecondsInterval = await Storage.GetSetting<int?>("capture_seconds");

            // Defaults apply only when both values are missing: 2 seconds, plus a distance of 5
            // for imperial or 2 otherwise. If just one value is stored, the other stays null.
            if (!SecondsInterval.HasValue
                && !MinDistance.HasValue)
            {
                Map.Logger.LogDebug("Capture settings were empty when loaded, using defaults");

                SecondsInterval = 2;
                MinDistance = Map.Units == UnitSystem.Imperial ? 5 : 2;
            }

            SavedSeconds = SecondsInterval;
            // The distance snapshot comes from storage, not from the defaults. After defaults,
            // SavedDistance is null while MinDistance is 2 or 5, so CanSave returns true and the
            // defaults can be saved.
            SavedDistance = distance == null ? null : new GeoDistance(distance.Value);

            SavedMethod = await Storage.GetSetting<CaptureMethod>("capture_method");

            // The matching flag is set and IsTime, which starts out true, is cleared for other
            // automatic modes; remaining flags keep their earlier values.
            if (SavedMethod != null)
                switch (SavedMethod)
                {
                    case CaptureMethod.Manual:
                        ShowCaptureSettings = false;
                        break;

                    case CaptureMethod.Time:
                        ShowCaptureSettings = true;
                        IsTime = true;
                        break;

                    case CaptureMethod.Distance:
                        ShowCaptureSettings = true;
                        IsTime = false;
                        IsDistance = true;
                        break;

                    case CaptureMethod.DistanceAndTime:
                        ShowCaptureSettings = true;
                        IsTime = false;
                        IsDistanceAndTime = true;
                        break;
                }

            // Re-queried only after the values, snapshots and flags have settled.
            _saveCommand?.InvalidateCanExecute();
            Loaded = true;
        }

        /// <summary>
        /// A null distance starts at 1; otherwise 1 is added and the setter caps the result at 999.
        /// </summary>
        private void IncrementDistance()
        {
            if (!MinDistance.HasValue)
                MinDistance = 1;
            else
                MinDistance = MinDistance + 1;
        }

        private void ClearDistance()
        {
            MinDistance = null;
        }

        /// <summary>
        /// Does nothing on null. Values below 1 drop to 0, so 0.4 becomes 0 rather than -0.6.
        /// </summary>
        private void DecrementDistance()
        {
            if (!MinDistance.HasValue)
                return;

            var newDistance = MinDistance.Value;
            newDistance--;

            MinDistance = newDistance < 0 ? 0 : newDistance;
        }

        /// <summary>
        /// Steps the active value and mirrors it into the other. In distance mode, 12.7 becomes
        /// 13.7 and SecondsInterval gets 13 by truncation, capped at 300. Otherwise the new seconds
        /// are copied into MinDistance.
        /// </summary>
        private void Increment()
        {
            if (IsDistance)
            {
                IncrementDistance();
                SecondsInterval = (int?)MinDistance;
            }
            else
            {
                IncrementTime();
                MinDistance = SecondsInterval;
            }
        }

        /// <summary>
        /// Uses the same mirroring as Increment, but time stepping needs IsTime or
        /// IsDistanceAndTime. With no mode flag set it throws, whereas Increment falls back to
        /// time.
        /// </summary>
        private void Decrement()
        {
            if (IsDistance)
            {
                DecrementDistance();
                SecondsInterval = (int?)MinDistance;
            }
            else if (IsTime || IsDistanceAndTime)
            {
                DecrementTime();
                MinDistance = SecondsInterval;
            }
            else
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Enabled when either value differs from its snapshot; for example, SavedSeconds 2 and
        /// SecondsInterval 3 enable saving. Equals on the boxed nullables treats two nulls as
        /// equal.
        /// </summary>
        private bool CanSave()
        {
            return SavedSeconds != SecondsInterval || !Equals(SavedDistance?.Meters, MinDistance);
        }

        /// <summary>
        /// Starts Save without awaiting it, so the command returns at once, and hands Map.Logger to
        /// the extension.
        /// </summary>
        private void RunSave()
        {
            Save().SafeFireAndForget(Map.Logger);
        }

        private void ToggleVisibility()
        {
            ShowCaptureSettings = !ShowCaptureSettings;
        }

        /// <summary>
        /// A null interval starts at 1; otherwise 1 is added and the setter caps the result at 300.
        /// </summary>
        private void IncrementTime()
        {
            if (!SecondsInterval.HasValue)
                SecondsInterval = 1;
            else
                SecondsInterval = SecondsInterval + 1;
        }

        private void ClearTime()
        {
            SecondsInterval = null;
        }

        /// <summary>
        /// Does nothing on null and never goes below 0.
        /// </summary>
        private void DecrementTime()
        {
            if (!SecondsInterval.HasValue)
                return;

            var newTime = SecondsInterval.Value;
            newTime--;

            SecondsInterval = newTime < 0 ? 0 : newTime;
        }

        /// <summary>
        /// Raised at the end of a Save whose storage writes all completed.
        /// </summary>
        public event EventHandler Saved;
    }
}
