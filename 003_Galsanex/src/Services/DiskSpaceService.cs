/*
 * Grades free disk space as Sufficient, Low or Critical with GetDiskSpaceHealth;
 * ShowWarningIfNeeded is awaited and yields a bool.
 */
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace Galsanex.Services;

public enum DiskSpaceHealth
{
    Sufficient,
    Low,
    Critical,
}

public interface IDiskSpaceService
{
    DiskSpaceHealth GetDiskSpaceHealth();
    Task<bool> ShowWarningIfNeeded();
}
