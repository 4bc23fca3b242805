namespace Cyriren.Mdm;

/// <summary>
/// Maps object types to catalogue entity types and back; null means the resolver does not know
/// the type.
/// </summary>
public interface IMdmEntityTypeResolver
{
    EntityType? GetEntityType(Type objectType);

    Type? GetObjectType(string entityType);
}
