/*
 * Untyped stored entity with id, type name, creation time and one version.
 */
namespace Cyriren.Mdm;

public class Entity
{
    public Guid Id { get; init; }
    public string TypeName { get; init; } = null!;
    public EntityVersion Version { get; init; } = null!;
    public DateTime Created { get; init; }
}
