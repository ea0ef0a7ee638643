/*
 * Describes one menu entry: its select command, icon, color, text, description, visibility,
 * selection, required access level, separator and key.
 */
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public interface IMenuItem
{
    ICommand SelectCommand { get; }

    AppIcon Icon { get; }

    bool HasIcon { get; }

    string Color { get; }

    string Text { get; }

    bool IsSelected { get; set; }

    string Description { get; set; }

    bool IsVisible { get; set; }

    object Key { get; }

    bool HasDescription { get; }

    bool IsBetaFeature { get; }

    UserAccessLevel RequiredAccess { get; }

    bool ShowSeparator { get; }
}

/// <summary>
/// The generic form hides the object Key with a typed Key; out makes T covariant.
/// </summary>
public interface IMenuItem<out T> : IMenuItem
{
    new T Key { get; }
}
