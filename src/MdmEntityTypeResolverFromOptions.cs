/*
 * Answers type lookups in both directions, from CLR type to entity type and back, using the
 * registrations stored in the client options.
 */
using Microsoft.Extensions.Options;

namespace Cyriren.Mdm;

internal class MdmEntityTypeResolverFromOptions : IMdmEntityTypeResolver
{
    private readonly Dictionary<Type, EntityType> _entityTypesMap;
    private readonly Dictionary<string, Type> _objectTypesMap = new();

    public MdmEntityTypeResolverFromOptions(IOptions<MdmClientOptions> options)
    {
        _entityTypesMap = options.Value.EntityTypesResolver;
        foreach (var item in _entityTypesMap)
        {
            // The reverse map is built once; if two CLR types share a type name, the one
            // enumerated last wins.
            _objectTypesMap[item.Value.TypeName] = item.Key;
        }
    }

    public EntityType? GetEntityType(Type objectType) => _entityTypesMap.GetValueOrDefault(objectType);

    public Type? GetObjectType(string entityType) => _objectTypesMap.GetValueOrDefault(entityType);
}
