/*
 * Holds the fixed name of the folder used for combined build output.
 */
namespace StatiGen.Core.Constants;

public static class FolderNames
{
    public struct Builds
    {
        public const string Combined = "combined";
    }
}
