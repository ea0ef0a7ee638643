namespace Galsanex.Subscription
{
    /// <summary>
    /// What to do with a file made for the user.
    /// </summary>
    public enum ShareType
    {
        Open,
        Share,
        SaveFile,
    }
}
