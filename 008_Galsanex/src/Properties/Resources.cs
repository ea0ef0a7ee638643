namespace Galsanex.Properties
{
    /// <summary>
    /// The app's built-in resources.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The NLog configuration NLogProvider writes when none is on disk: every logger from Debug up
        /// goes to ${var:LogFilename} in ${var:LogPath}, the variables NLogProvider sets.
        /// </summary>
        internal const string NLog = @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <targets>
    <target xsi:type=""File"" name=""file"" fileName=""${var:LogPath}/${var:LogFilename}""
            layout=""${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}""
            archiveAboveSize=""1048576"" maxArchiveFiles=""5"" />
  </targets>
  <rules>
    <logger name=""*"" minlevel=""Debug"" writeTo=""file"" />
  </rules>
</nlog>";
    }
}
