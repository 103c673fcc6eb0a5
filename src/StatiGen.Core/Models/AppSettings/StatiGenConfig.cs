/*
 * Holds settings read from the StatiGen configuration section: a UI switch, two lists of content
 * type names, and nested storage and logging options, each initialized so that none starts null.
 */
using System.Collections.Generic;

namespace StatiGen.Core.Models.AppSettings
{
    public class StatiGenConfig
    {

        public const string SectionName = "StatiGen";
        public bool UiActive { get; set; } = true;

        public List<string> RebuildOnPublishedContentType { get; set; } = new List<string>();

        public List<string> SiteContentTypes { get; set; } = new List<string>();

        public StorageOptions Storage { get; set; } = new StorageOptions();

        public LoggingOptions Logging { get; set; } = new LoggingOptions();
    }
}
