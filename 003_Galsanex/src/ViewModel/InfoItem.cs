using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Galsanex.ViewModel;

/// <summary>
/// A view model used to represent a info property on the highway item.
/// </summary>
public class InfoItem : ViewModelBase
{
  /// <summary>
  /// Only set by the property-bound constructor; it is invoked on every read of Text when no fixed
  /// value was given.
  /// </summary>
  private readonly Func<string> _getPropertyValue;
  private readonly INotifyPropertyChanged _parent;
  /// <summary>
  /// When set, Text returns it directly and never calls the property getter.
  /// </summary>
  private readonly string? _value;
  private ObservableCollection<IMenuItem>? _actions;
  private string? _color;
  private int _fontSize;
  private bool _isBold;
  private bool _isVisible = true;

  /// <summary>
  /// Gets a value indicating whether the object is a separator
  /// </summary>
  public bool Separator { get; }

  /// <summary>
  /// Gets the name of the property.
  /// </summary>
  public string? PropertyName { get; }

  /// <summary>
  /// Gets the text.
  /// </summary>
  public string? Text => _value ?? _getPropertyValue();

  /// <summary>
  /// Initializes a new instance of the <see cref="InfoItem"/> class.
  /// </summary>
  /// <param name="propertyName">Name of the property.</param>
  /// <param name="getPropertyValue">The get property value function.</param>
  /// <param name="parent">The parent.</param>
  public InfoItem(string propertyName, Func<string> getPropertyValue, INotifyPropertyChanged parent)
  {
    PropertyName = propertyName;
    _getPropertyValue = getPropertyValue;
    _parent = parent;
    // Subscribing here keeps this item alive as long as the parent; Dispose must run to detach it.
    _parent.PropertyChanged += OnPropertyChange;
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="InfoItem"/> class.
  /// </summary>
  /// <param name="value">The value.</param>
  public InfoItem(string value)
  {
    // Fixed-text item: no parent is subscribed and PropertyName stays null.
    _value = value;
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="InfoItem"/> class.
  /// </summary>
  /// <param name="separator">true if separator.</param>
  public InfoItem(bool separator)
  {
    // Separator item: neither a value nor a getter is set, so Text must not be read on it.
    Separator = separator;
  }

  /// <summary>
  /// Gets or sets the size of the font.
  /// </summary>
  /// <value>
  /// The size of the font.
  /// </value>
  public int FontSize
  {
    get => _fontSize;
    set => SetProperty(ref _fontSize, value, nameof(FontSize));
  }

  /// <summary>
  /// Gets or sets a value indicating whether it's a bold font.
  /// </summary>
  public bool IsBold
  {
    get => _isBold;
    set => SetProperty(ref _isBold, value, nameof(IsBold));
  }

  /// <summary>
  /// Gets or sets the color as web CSS string. (HEX string "#0000ff", RGB string "rgb(0, 200, 255)", or color name "blue.")
  /// </summary>
  public string? Color
  {
    get => _color;
    set => SetProperty(ref _color, value, nameof(Color));
  }

  /// <summary>
  /// Gets the list of custom actions.
  /// </summary>
  public ObservableCollection<IMenuItem>? Actions
  {
    get => _actions;
    set => SetProperty(ref _actions, value, nameof(Actions));
  }

  /// <summary>
  /// Gets or sets a value indicating whether the item is visible.
  /// </summary>
  public bool IsVisible
  {
    get => _isVisible;
    set => SetProperty(ref _isVisible, value, nameof(IsVisible));
  }

  /// <inheritdoc />
  protected override void Dispose(bool disposing)
  {
    // Only the property-bound constructor sets a parent, so the other two forms skip
    // unsubscribing.
    if (_parent is not null)
      _parent.PropertyChanged -= OnPropertyChange;
    base.Dispose(disposing);
  }

  private void OnPropertyChange(object? sender, PropertyChangedEventArgs e)
  {
    // Relies on PropertyName being non-null, which holds because only the property-bound
    // constructor subscribes.
    if (PropertyName!.Equals(e.PropertyName))
    {
      OnPropertyChanged(nameof(Text));
      // Visibility follows the fresh value, so an item hides when its value becomes null or empty
      // and reappears when it is filled.
      IsVisible = !string.IsNullOrEmpty(Text);
    }
  }
}
