/*
 * Drives a time picker through hour and minute step commands. The hour, minute and AM/PM values
 * are read-only and notify on change.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public interface ITimePickerViewModel : INotifyPropertyChanged
{
    RelayCommand IncrementHourCommand { get; }
    RelayCommand DecrementHourCommand { get; }
    int Hour { get; }
    int Minute { get; }
    RelayCommand IncrementMinuteCommand { get; }
    RelayCommand DecrementMinuteCommand { get; }
    bool IsAM { get; }
    bool IsPM { get; }
}
