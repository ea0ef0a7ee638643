/*
 * A menu item that flips IsToggled when it is selected while already selected.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

public class SelectableToggleButton<T> : MenuItem<T>
{
  private bool _isToggled;

  public SelectableToggleButton(Action<MenuItem<T>> action, string text, T key)
    : base(action, key, text)
  {
  }

  public SelectableToggleButton(Func<MenuItem<T>, Task> action, string text, T key)
    : base(action, key, text, AppIcon.None, false, false)
  {
  }

  public bool IsToggled
  {
    get => _isToggled;
    set => SetProperty(ref _isToggled, value);
  }

  protected override Task Select()
  {
    // Checked before base.Select, so only a repeat selection toggles.
    if (IsSelected)
    {
      IsToggled = !IsToggled;
    }

    return base.Select();
  }
}
