/*
 * One stored entity version, whose ModelJson MdmRegistry deserializes into the typed model.
 */
namespace Cyriren.Mdm;

internal class MdmEntityVersion
{
    public Guid Id { get; init; }
    public string ModelJson { get; init; } = null!;
    public DateTime Created { get; init; }
    public string CreatorLogin { get; init; } = null!;
    public string SourceApplication { get; init; } = null!;
}
