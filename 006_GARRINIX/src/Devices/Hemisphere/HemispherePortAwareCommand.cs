using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere;

public abstract class HemispherePortAwareCommand : HemisphereAsciiCommand
{
    /// <summary>
    /// Gets or sets the alternate ascii commands for the other ports.
    /// </summary>
    /// <value>
    /// The alternate ascii commands.
    /// </value>
    public Dictionary<Port, string> AlternateAsciiCommands { get; private set; }

    /// <summary>
    /// Gets a value indicating whether [only for other port].
    /// </summary>
    /// <value>
    /// <c>true</c> if [only for other port]; otherwise, <c>false</c>.
    /// </value>
    public bool IsForOtherPort { get; protected set; }

    /// <summary>
    /// The port name
    /// </summary>
    public Port? PortName { get; internal set; }

    /// <summary>
    /// Gets an optional <see cref="ReceiverUpdateRates">rate</see> for this
    /// command to run at
    /// </summary>
    public ReceiverUpdateRates? Rate
    {
        get => _rate;
        // Rebuilds the command text only when the rate actually changes.
        protected set
        {
            if (_rate != value)
            {
                _rate = value;
                UpdateCommand();
            }
        }
    }

    /// <summary>
    /// Must return the command for each port that is not the connected one; OnSend logs an error
    /// and sends nothing if this returns null.
    /// </summary>
    public abstract Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command);

    /// <summary>
    /// Removes CRLF, appends the port name or OTHER, and optionally SAVE. For example "$X\r\n" with
    /// port null and save set gives "$X,OTHER,SAVE\r\n".
    /// </summary>
    public string AppendPortToCommand(string command, Port? port, bool appendSaveAfterPort)
    {
        var noLf = command.Replace("\r\n", "");
        return $"{noLf},{port?.ToString() ?? OTHER}{(appendSaveAfterPort ? $",{SAVE}" : string.Empty)}\r\n";
    }

    /// <summary>
    /// Creates a new OtherPort version of this commadn.
    /// </summary>
    /// <param name="isforOtherPort">if set to <c>true</c> [isfor other port].</param>
    public HemisphereAsciiCommand ForOtherPort(bool isforOtherPort)
    {
        IsForOtherPort = isforOtherPort;
        return UpdateCommand();
    }

    /// <summary>
    /// Creates a new version of this command for the given port
    /// </summary>
    public HemisphereAsciiCommand ForPort(Port newPortName)
    {
        // If the port is the same, the existing instance is returned without a rebuild.
        if (PortName != newPortName)
        {
            PortName = newPortName;
            return UpdateCommand();
        }

        return this;
    }

    /// <summary>
    /// Resets the command without <see cref="Port"/> information
    /// </summary>
    public void ResetCommandWithoutPort()
    {
        PortName       = null;
        UpdateCommand();
    }

    public HemispherePortAwareCommand AtRate(ReceiverUpdateRates rate)
    {
        Rate = rate;
        return this;
    }

    /// <summary>
    /// A set PortName overrides the OTHER suffix. The rate comes before the port, as in
    /// "$ID,rate,port\r\n".
    /// </summary>
    public virtual HemispherePortAwareCommand UpdateCommand()
    {
        var portOnly = IsForOtherPort ? $",{OTHER}" : string.Empty;
        if (PortName is not null)
        {
            portOnly = $",{PortName}";
        }

        var rate = Rate.HasValue? $",{Rate.Value.AsHemisphereString()}" : string.Empty;
        UpdateCommand($"${CommandId}{rate}{portOnly}\r\n");
        return this;
    }

    /// <inheritdoc />
    protected internal override async Task OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
    {
        if (originatesAtConfiguration)
        {
            // The alternate text is used only for configuration sends when the port being
            // configured differs from the connected one.
            if (receiver is HemisphereReceiver { ConnectedPort: var c, PortToConfigure: var p } && c != p)
            {
                StartTimer();
                // Rebuilds the table when it lacks the target port; indexing it afterwards still
                // throws if the rebuilt table also lacks that port.
                if (AlternateAsciiCommands is null || !AlternateAsciiCommands.ContainsKey(p))
                {
                    AlternateAsciiCommands = PopulateAlternateAsciiCommands(CommandId, AsciiCommand);
                }

                if (AlternateAsciiCommands is null)
                {
                    receiver.Logger.Error("Port aware commands should supply alternate commands");
                    return;
                }

                await receiver.SendCommand(AlternateAsciiCommands[p]).ConfigureAwait(false);
                return;
            }
        }

        await base.OnSend(receiver, originatesAtConfiguration).ConfigureAwait(false);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        var hemispherePortAwareCommand = obj as HemispherePortAwareCommand;
        // Reference check runs after the cast, but the cast has no side effects, so the order does
        // not affect the result.
        if (this == obj)
        {
            return true;
        }

        if (obj.GetType() != this.GetType())
        {
            return false;
        }

        // Commands of the same type that differ only in port are not equal.
        if (hemispherePortAwareCommand != null && hemispherePortAwareCommand.PortName != PortName)
        {
            return false;
        }

        // Falls through to the ReceiverCommand overload for the remaining comparison.
        return Equals((ReceiverCommand)obj);
    }

    /// <summary>
    /// The hash ignores PortName, which stays consistent with Equals because objects that are equal
    /// always have the same port anyway.
    /// </summary>
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    protected HemispherePortAwareCommand(string commandId, string command)
        : base(commandId, command) { }

    protected HemispherePortAwareCommand(string commandId, string command, string fixedReply)
        : base(commandId, command, fixedReply) { }

    protected HemispherePortAwareCommand(string commandId, byte[] command)
        : base(commandId, command) { }

    public const string OTHER = "OTHER";
    public const string SAVE = "SAVE";

    private ReceiverUpdateRates? _rate;
}
