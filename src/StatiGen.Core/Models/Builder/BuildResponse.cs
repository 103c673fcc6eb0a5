/*
 * Carries the outcome of a build as a success flag plus an optional message.
 */
namespace StatiGen.Core.Models.Builder
{
    public class BuildResponse
    {
        public bool Result { get; set; }
        public string? Message { get; set; }
    }
}
