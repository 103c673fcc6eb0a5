/*
 * Contract for rewriting page text for a site, limited to the builders whose identifiers appear in
 * ForBuilders.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Interfaces;

public interface ITransformer
{
    Guid Identifier { get; }
    List<Guid> ForBuilders { get; }
    string Name { get; }
    double Weight { get; }
    string Transform(string content, Site site);
}
