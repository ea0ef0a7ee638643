namespace LorroMex.Licensing
{
    /// <summary>
    /// Identifies this machine for licensing: the machine ID, its name, and the registration
    /// number built from the ID.
    /// </summary>
    public interface IRegistrationProvider
    {
        string GetRegistrationNumber();
        string GetMachineId();
        string GetMachineName();
    }
}
