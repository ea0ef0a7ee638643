namespace LorroMex.IO
{
    /// <summary>
    /// Supplies the TCP streams the NTRIP client opens and resolves caster names to addresses.
    /// </summary>
    public interface ISocketProvider
    {
        /// <summary>
        /// Resolves a caster name or dotted address to its address bytes; null when it does not
        /// resolve.
        /// </summary>
        byte[] GetHostAddress(string casterAddress);

        IStreamSocket CreateStream();
    }
}
