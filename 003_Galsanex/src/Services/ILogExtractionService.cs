/*
 * TailLog yields recent log lines, 2000 by default, and ExtractLogs writes logs to the given file
 * path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.Core.IO;

namespace Galsanex.Services;

public interface ILogExtractionService
{
    public IEnumerable<string> TailLog(int lines = 2000);
    Task ExtractLogs(FilePath filePath);
}
