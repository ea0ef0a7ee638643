/*
 * Holds one battery reading, with its percentage, status code, id and receive time, as read-only
 * values set once by the constructor.
 */
namespace GARRINIX;

public class BatteryInfo
{
    public BatteryInfo(int percentage, int status, int id, DateTime localReceiveTime)
    {
        Percentage = percentage;
        Status = status;
        Id = id;
        LocalReceiveTime = localReceiveTime;
    }

    public int Percentage { get; }

    public int Status { get; }

    public int Id { get; }

    public DateTime LocalReceiveTime { get; }

    /// <summary>
    /// Recomputed on every read by subtracting the receive time from DateTime.UtcNow.
    /// </summary>
    public TimeSpan Elapsed => DateTime.UtcNow - LocalReceiveTime;
}
