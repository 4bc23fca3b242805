/*
 * Turns application model objects into server requests, and server entities back into models. On a
 * write, the model's CLR type is resolved to a registered entity type, which supplies the type
 * name and the id, and the model is sent as JSON. On a read, the type name is mapped back to a CLR
 * type so each version can be deserialized. Resolvers are asked in the order the container
 * supplied them, and the first match wins. A typed registry is created per CLR type on first
 * request and cached from then on.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Cyriren.Mdm.Service;

namespace Cyriren.Mdm;

internal class MdmClient : IMdmClient
{
    private readonly IMdmServer _server;
    private readonly MdmClientOptions _options;
    private readonly ILogger<MdmClient> _logger;
    private readonly IEnumerable<IMdmEntityTypeResolver> _entityTypeResolvers;

    private readonly ConcurrentDictionary<Type, object> _registryMap = new();
    
    public MdmClient(
        IOptions<MdmClientOptions> options,
        ILoggerFactory loggerFactory,
        IMdmServer server,
        IEnumerable<IMdmEntityTypeResolver> entityTypeResolvers)
    {
        _server = server;
        _options = options.Value;
        // Copied into a list once, so later lookups walk the list instead of re-enumerating the
        // container's sequence.
        _entityTypeResolvers = entityTypeResolvers.ToList();
        _logger = loggerFactory.CreateLogger<MdmClient>();
    }

    public async Task<Entity?> CreateOrUpdate(object model, CancellationToken cancellation)
    {
        // Uses the model's runtime type; an unregistered type throws here, before anything is
        // serialized or sent.
        var entityType = ResolveEntityType(model.GetType());
        var saveModelRequest = new SaveModelRequest
        {
            ModelId = entityType.GetEntityIdDelegate.Invoke(model),
            ModelType = entityType.TypeName,
            ModelJson = JsonSerializer.Serialize(model, _options.JsonOptions),
        };

        var result = await _server.Save(request: saveModelRequest, cancellation);
        
        return Convert(entity: result.Entity, entityType: entityType.TypeName);
    }

    public async Task<Entity?> GetById(string entityType, Guid id, CancellationToken cancellation)
    {
        var getModelRequest = new GetModelRequest
        {
            EntityType = entityType,
            EntityId = id
        };
        
        var getModelResponse = await _server.Get(request: getModelRequest, cancellationToken: cancellation);
        return getModelResponse == null
            ? null
            : Convert(entity: getModelResponse.Entity, entityType: entityType);
    }

    public async Task<List<Entity>> LoadAll(string entityType, CancellationToken cancellation)
    {
        var getModelRequest = new LoadAllModelsRequest
        {
            EntityType = entityType,
        };

        var allResponse = await _server.All(request: getModelRequest, cancellation);
        // Entities whose version or model converts to null are dropped, so the list can be shorter
        // than the server's.
        return allResponse == null
            ? []
            : allResponse.Entities.Select(x => Convert(entity: x, entityType: entityType)).Where(x => x != null).ToList()!;
    }

    public async Task<bool> Delete(string entityType, Guid id, CancellationToken cancellation)
    {
        var request = new DeleteModelRequest
        {
            EntityType = entityType,
            EntityId = id,
        };
        
        var response = await _server.Delete(request, cancellation);
        // True only when the server returned a response carrying a version id; a null response
        // gives false.
        return response?.VersionId != null;
    }

    public IMdmRegistry<T> GetRegistry<T>() => (IMdmRegistry<T>)GetRegistry(typeof(T));

    private EntityType ResolveEntityType(Type objectType)
    {
        foreach (var resolver in _entityTypeResolvers)
        {
            var type = resolver.GetEntityType(objectType);
            if (type != null) return type;
        }

        var exception = new Exception($"Тип сущности {objectType} не зарегистрирован");
        _logger.LogError("Тип сущности {objectType} не зарегистрирован", objectType);
        throw exception;
    }
    
    private Type ResolveObjectType(string entityType)
    {
        foreach (var resolver in _entityTypeResolvers)
        {
            var type = resolver.GetObjectType(entityType);
            if (type != null) return type;
        }

        var exception = new Exception($"Объектный тип сущности '{entityType}' не зарегистрирован");
        _logger.LogError("Объектный тип сущности '{entityType}' не зарегистрирован", entityType);
        throw exception;
    }

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention, but only one registry is
    /// stored per type; if the type is unregistered, the factory throws and nothing is cached.
    /// </summary>
    private object GetRegistry(Type objectType) => _registryMap.GetOrAdd(objectType, key =>
    {
        var entityType = ResolveEntityType(key);
        // Activator needs an MdmRegistry<T> constructor that accepts the entity type, server, JSON
        // options and logger in this order; the logger passed in is this client's own.
        return Activator.CreateInstance(
            type: typeof(MdmRegistry<>).MakeGenericType(key),
            entityType,
            _server,
            _options.JsonOptions,
            _logger)!;
    });

    private Entity? Convert(MdmEntity entity, string entityType)
    {
        // A null entity, a null version or a model that deserializes to null each yields null
        // rather than throwing.
        if (entity == null) return null;
        
        var version = Convert(version: entity.Version, entityType: entityType);
        if (version == null) return null;
        
        return new Entity
        {
            Id = entity.Id,
            TypeName = entityType,
            Version = version,
            Created = entity.Created,
        };
    }

    private EntityVersion? Convert(MdmEntityVersion version, string entityType)
    {
        if (version == null) return null;
        
        // Throws if no resolver maps the name back to a CLR type, so reading an unregistered type
        // fails even when the server has data.
        var objectType = ResolveObjectType(entityType);
        var model = JsonSerializer.Deserialize(version.ModelJson, objectType, _options.JsonOptions);
        if (model == null) return null;
        
        return new EntityVersion
        {
            Id = version.Id,
            Model = model,
            Created = version.Created,
            CreatorLogin = version.CreatorLogin,
            SourceApplication = version.SourceApplication
        };
    }
}
