/*
 * One stored version with its deserialized model held as object, plus authorship data.
 */
namespace Cyriren.Mdm;

public class EntityVersion
{
    public Guid Id { get; init; }
    public object? Model { get; init; }
    public DateTime Created { get; init; }
    public string? CreatorLogin { get; init; }
    public string? SourceApplication { get; init; }
}
