namespace StatiGen.Core.Models.AppSettings
{
    /// <summary>
    /// By default all four levels are logged. The value is one comma-separated string, e.g.
    /// "WARNING,ERROR".
    /// </summary>
    public class LoggingOptions
    {

        /// <summary>
        /// Gets or sets whether performance logging is enabled.
        /// </summary>
        public bool PerformanceLog { get; set; }

        /// <summary>
        /// Gets or sets the comma-separated build event levels to log.
        /// </summary>
        public string LogBuildEvents { get; set; } = "IMPORTANT,INFORMATION,WARNING,ERROR";
    }
}
