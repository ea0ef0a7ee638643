/*
 * Hands out loggers by type or by name, and maps a requesting type to a logger type.
 */
using LorroMex.Logging;
using System;

namespace Galsanex.Ioc
{
    public interface ILoggerProvider
    {
        ILogger GetLogger(Type type);
        ILogger GetLogger(string name);

        Type GetLoggerType(Type requestingType);
    }
}
