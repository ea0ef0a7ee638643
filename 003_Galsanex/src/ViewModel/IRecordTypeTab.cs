/*
 * A menu item shown as a record type tab, with a showing flag and a tab bar color.
 */
namespace Galsanex.ViewModel;

public interface IRecordTypeTab : IMenuItem
{
    bool IsShowing { get; }

    string TabBarColor { get; }
}
