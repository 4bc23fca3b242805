/*
 * Registered type name plus a delegate that extracts an object's entity id.
 */
namespace Cyriren.Mdm;

public class EntityType
{
    public string TypeName { get; init; } = null!;
    public Func<object, Guid> GetEntityIdDelegate { get; init; } = null!;
}
