/*
 * Chains several entity-type resolvers into one. A lookup in either direction asks each attached
 * resolver in attach order and returns the first non-null answer. It returns null when no resolver
 * answers or none is attached.
 */
namespace Cyriren.Mdm;

public class DynamicMdmEntityTypeResolver : IMdmEntityTypeResolver
{
    private IReadOnlyList<IMdmEntityTypeResolver> _resolvers = Array.Empty<IMdmEntityTypeResolver>();

    internal DynamicMdmEntityTypeResolver() {}
    
    EntityType? IMdmEntityTypeResolver.GetEntityType(Type objectType)
    {
        foreach (var resolver in _resolvers)
        {
            var entityType = resolver.GetEntityType(objectType);
            if (entityType != null)
            {
                return entityType;
            }
        }

        return null;
    }

    Type? IMdmEntityTypeResolver.GetObjectType(string entityType)
    {
        foreach (var resolver in _resolvers)
        {
            var objectType = resolver.GetObjectType(entityType);
            if (objectType != null)
            {
                return objectType;
            }
        }
        
        return null;
    }

    public void AttachResolver<T>() where T : IMdmEntityTypeResolver, new()
    {
        var resolver = new T();
        _resolvers = [.._resolvers, resolver];
    }

    public void DetachResolver<T>() where T : IMdmEntityTypeResolver
    {
        // Compares exact runtime types, so attached instances of subclasses of T stay in the list,
        // while every attached instance of T itself is removed.
        _resolvers = _resolvers.Where(x => x.GetType() != typeof(T)).ToArray();
    }
}
