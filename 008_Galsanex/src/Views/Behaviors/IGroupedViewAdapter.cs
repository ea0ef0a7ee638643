namespace Galsanex.Views.Behaviors
{
    /// <summary>
    /// Names the group an item of a grouped view's source belongs to.
    /// </summary>
    public interface IGroupedViewAdapter
    {
        string GetGroupForItem(object item);
    }
}
