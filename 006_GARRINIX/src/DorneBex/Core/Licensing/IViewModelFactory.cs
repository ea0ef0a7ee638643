namespace DorneBex.Core.Licensing
{
    /// <summary>
    /// What a platform is handed to load its view models from (IPlatformServices.Load).
    /// </summary>
    public interface IViewModelFactory
    {
    }
}
