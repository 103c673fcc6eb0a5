/*
 * One timing entry: a tick count, plus a category and message that default to empty.
 */
namespace StatiGen.Core.Models
{
    public class PerformanceLog
    {
        public long Ticks { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
