/*
 * Exposes one MDM entity type as a typed registry over IMdmServer. Each read or write builds a
 * request tagged with the entity type name, sends it, and converts returned MdmEntity records into
 * Entity<T> or EntityWithVersion<T> by deserializing ModelJson with the shared JSON options. A
 * null server response becomes null, an empty list or false. Events go through a nested handler
 * that holds one server subscription while callers are subscribed. It filters events by type name,
 * reloads the entity for create and update events, and passes the result to every subscriber,
 * logging each failure without stopping the rest.
 */
using Microsoft.Extensions.Logging;
using Cyriren.Mdm.Events;
using Cyriren.Mdm.Service;
using System.Text.Json;

namespace Cyriren.Mdm;

/// <summary>
/// Реализация реестра для одного типа MDM-сущностей.
/// </summary>
/// <typeparam name="T">Тип модели сущности.</typeparam>
internal class MdmRegistry<T> : IMdmRegistry<T>, IDisposable
{
    /// <summary>
    /// Supplies TypeName, which tags every request and filters incoming events, and
    /// GetEntityIdDelegate, which picks the id sent on save.
    /// </summary>
    private readonly EntityType _entityType;
    private readonly IMdmServer _server;
    /// <summary>
    /// The same options serialize models on save and deserialize ModelJson on read, so both
    /// directions use one set of settings.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly ILogger _logger;

    private readonly MdmRegistryEventsHandler _mdmRegistryEventsHandler;

    /// <summary>
    /// Создает реестр с заранее определенным типом сущности и конфигурационными зависимостями.
    /// </summary>
    /// <param name="entityType">Описание типа сущности.</param>
    /// <param name="server">Клиент MDM-сервера.</param>
    /// <param name="jsonOptions">Параметры сериализации JSON.</param>
    /// <param name="logger">Логгер модуля.</param>
    public MdmRegistry(EntityType entityType, IMdmServer server, JsonSerializerOptions jsonOptions, ILogger logger)
    {
        _entityType = entityType;
        _server = server;
        _jsonOptions = jsonOptions;
        _logger = logger;
        // Passing this lets the handler reach _server, _entityType and GetById; no server
        // subscription exists until the first AddHandler.
        _mdmRegistryEventsHandler = new(this, _logger);
    }

    /// <inheritdoc />
    public async Task<EntityWithVersion<T>?> GetById(Guid id, CancellationToken cancellation)
    {
        GetModelRequest request = new()
        {
            EntityType = _entityType.TypeName,
            EntityId = id
        };

        // A null response yields null; otherwise Entity.Version becomes ActualVersion and
        // MatchedVersion becomes Version.
        GetModelResponse? response = await _server.Get(request, cancellation);
        if (response == null)
        {
            return null;
        }

        return ConvertToEntityWithVersion(response.Entity, response.MatchedVersion, _entityType.TypeName);
    }

    /// <inheritdoc />
    public async Task<List<Entity<T>>> LoadAll(CancellationToken cancellation)
    {
        LoadAllModelsRequest request = new()
        {
            EntityType = _entityType.TypeName
        };

        LoadAllModelsResponse? response = await _server.All(request, cancellation);
        if (response == null)
        {
            return [];
        }

        // Entities that fail conversion (null entity, null version, or JSON that deserializes to
        // null) are dropped, so the list can be shorter than response.Entities; the trailing !
        // only silences the nullable warning after the filter.
        return response.Entities
            .Select(x => ConvertToEntity(x, _entityType.TypeName))
            .Where(x => x != null).ToList()!;
    }

    /// <inheritdoc />
    public async Task<List<Entity<T>>> Search(string pattern, int count, CancellationToken cancellation)
    {
        // pattern and count go to the server unchanged; an empty pattern or non-positive count is
        // not checked here.
        SearchModelsRequest request = new()
        {
            EntityType = _entityType.TypeName,
            Query = pattern,
            Count = count
        };

        SearchModelsResponse? response = await _server.Search(request, cancellation);
        if (response == null)
        {
            return [];
        }

        return response.Entities
            .Select(x => ConvertToEntity(x, _entityType.TypeName))
            .Where(x => x != null).ToList()!;
    }

    /// <inheritdoc />
    public async Task<Entity<T>?> CreateOrUpdate(T model, CancellationToken cancellation)
    {
        // The id comes from the entity type's delegate applied to the model, and the whole model
        // is sent as JSON.
        SaveModelRequest request = new()
        {
            ModelId = _entityType.GetEntityIdDelegate(model),
            ModelType = _entityType.TypeName,
            ModelJson = JsonSerializer.Serialize(model, _jsonOptions),
        };

        MdmEntity entity = (await _server.Save(request, cancellation)).Entity;
        // The saved entity is converted like a loaded one, so JSON that deserializes to null
        // yields null even though the save went through.
        return ConvertToEntity(entity, _entityType.TypeName);
    }

    public async Task<bool> Delete(Guid id, CancellationToken cancellation)
    {
        DeleteModelRequest request = new()
        {
            EntityType = _entityType.TypeName,
            EntityId = id
        };

        DeleteModelResponse? response = await _server.Delete(request, cancellation);
        if (response == null)
        {
            return false;
        }

        // Success means the server reported the id of the deleting version it created; a response
        // without VersionId counts as not deleted.
        return response.VersionId.HasValue;
    }

    /// <summary>
    /// ActualVersion is the entity's current version and Version the matched one. If oldVersion is
    /// null or deserializes to null, Version falls back to the same object as ActualVersion. An
    /// unconvertible current version makes the whole result null.
    /// </summary>
    private EntityWithVersion<T>? ConvertToEntityWithVersion(MdmEntity? entity, MdmEntityVersion? oldVersion, string entityType)
    {
        if (entity == null)
        {
            return null;
        }
        EntityVersion<T>? version = ConvertToEntityVersion(entity.Version);
        if (version == null)
        {
            return null;
        }

        return new EntityWithVersion<T>
        {
            TypeName = entityType,
            Id = entity.Id,
            ActualVersion = version,
            Version = ConvertToEntityVersion(oldVersion) ?? version,
            Created = entity.Created
        };
    }

    /// <summary>
    /// Same as ConvertToEntityWithVersion without the matched version; TypeName is taken from the
    /// entityType argument, not from the server record.
    /// </summary>
    private Entity<T>? ConvertToEntity(MdmEntity? entity, string entityType)
    {
        if (entity == null)
        {
            return null;
        }
        EntityVersion<T>? version = ConvertToEntityVersion(entity.Version);
        if (version == null)
        {
            return null;
        }

        return new Entity<T>
        {
            TypeName = entityType,
            Id = entity.Id,
            ActualVersion = version,
            Created = entity.Created
        };
    }

    private EntityVersion<T>? ConvertToEntityVersion(MdmEntityVersion? version)
    {
        if (version == null)
        {
            return null;
        }

        // A JSON literal null gives null and the version is discarded by callers; malformed JSON
        // instead throws JsonException out of the calling public method.
        var model = JsonSerializer.Deserialize<T>(version.ModelJson, _jsonOptions)!;
        if (model == null)
        {
            return null;
        }

        return new EntityVersion<T>
        {
            Id = version.Id,
            Model = model,
            Created = version.Created,
            CreatorLogin = version.CreatorLogin,
            SourceApplication = version.SourceApplication,
        };
    }

    /// <summary>
    /// Each call adds a separate token, so the same handler subscribed twice receives every event
    /// twice; disposing a token removes only that entry.
    /// </summary>
    public IDisposable SubscribeOnEvents(IMdmEventsHandler<T> handler)
    {
        return _mdmRegistryEventsHandler.AddHandler(handler);
    }

    public void Dispose()
    {
        // Disposes every outstanding token, which closes the server subscription once the list is
        // empty.
        _mdmRegistryEventsHandler.Dispose();
    }
    /// <summary>
    /// Turns untyped server events into calls on typed IMdmEventsHandler&lt;T&gt; subscribers.
    /// _sync guards _handlers and _subscription; the server subscription opens when the list goes
    /// from empty to one entry and is disposed when it empties again.
    /// </summary>
    private class MdmRegistryEventsHandler: IMdmEventsHandler, IDisposable
    {
        private readonly List<HandlerSubscriptionToken> _handlers = [];
        private readonly object _sync = new();
        private readonly MdmRegistry<T> _registry;
        /// <summary>
        /// Null while no handlers are registered.
        /// </summary>
        private IDisposable? _subscription;
        private readonly ILogger _logger;
        private bool _disposed;

        public MdmRegistryEventsHandler(MdmRegistry<T> registry, ILogger logger)
        {
            _registry = registry;
            _logger = logger;
        }

        async Task IMdmEventsHandler.HandleEntityEvent(EntityEventMessage message)
        {
            // Events for all entity types arrive on one stream; the ordinal, case-sensitive name
            // comparison keeps only this registry's type.
            if (message.EntityType != _registry._entityType.TypeName)
            {
                return;
            }

            // Deletions carry only the id, so no server call is made before notifying.
            if (message.EventType == EntityEventType.Deleted)
            {
                // Handlers are copied under the lock and awaited one by one outside it, so a
                // handler may subscribe or unsubscribe during dispatch.
                var handlers = GetHandlers();
                foreach (var handler in handlers)
                {
                    try
                    {
                        await handler.OnEntityDeleted(message.EntityId, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        // A failing handler is logged and the loop continues with the next one.
                        _logger.LogError(ex, "Ошибка при обработке сообщения об удалении сущности '{entityType}' Id='{entityId}", message.EntityType, message.EntityId);
                    }
                }
                return;
            }


            // Created and updated events reload the entity so handlers get the current model and
            // matched version; if the reload yields null the event is silently dropped, and
            // exceptions from the reload are not caught here.
            EntityWithVersion<T>? entity = await _registry.GetById(message.EntityId, CancellationToken.None);
            if (message.EventType == EntityEventType.Created && entity != null)
            {
                var handlers = GetHandlers();
                foreach (var handler in handlers)
                {
                    try
                    {
                        await handler.OnEntityCreated(entity, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Ошибка при обработке сообщения о создании сущности '{entityType}' Id='{entityId}", message.EntityType, message.EntityId);
                    }
                }
                return;
            }

            // Any other event type falls through and is ignored.
            if (message.EventType == EntityEventType.Updated && entity != null)
            {
                var handlers = GetHandlers();
                foreach (var handler in handlers)
                {
                    try
                    {
                        await handler.OnEntityUpdated(entity, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Ошибка при обработке сообщения об изменении сущности '{entityType}' Id='{entityId}", message.EntityType, message.EntityId);
                    }
                }
                return;
            }
        }

        Task IMdmEventsHandler.HandleModuleEvent(ModuleEventMessage message)
        {
            // Module events are ignored by entity registries.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Возвращает текущий снимок всех активных обработчиков под блокировкой.
        /// </summary>
        /// <returns>Список обработчиков без подписочных токенов.</returns>
        private List<IMdmEventsHandler<T>> GetHandlers()
        {
            lock (_sync)
            {
                // Entries with a null Handler are skipped; the returned list is a fresh copy
                // unaffected by later additions or removals.
                return _handlers.Select(x => x.Handler).Where(x => x != null).ToList()!;
            }
        }

        public IDisposable AddHandler(IMdmEventsHandler<T> handler)
        {
            HandlerSubscriptionToken token = new(handler, this);
            lock (_sync)
            {
                // Only the change from zero to one handler subscribes on the server, so all
                // subscribers share a single server subscription.
                if (_handlers.Count == 0)
                {
                    _subscription = _registry._server.SubscribeOnEvents(this);
                }
                _handlers.Add(token);
            }
            return token;
        }

        private void RemoveHandler(HandlerSubscriptionToken handlerSubscription)
        {
            lock (_sync)
            {
                // Removal is by token reference; removing an absent token changes nothing, and the
                // subscription closes only when the list ends up empty.
                _handlers.Remove(handlerSubscription);
                if (_handlers.Count == 0)
                {
                    if (_subscription != null)
                    {
                        _subscription.Dispose();
                        _subscription = null;
                    }
                }
            }
        }

        public void Dispose()
        {
            // The flag is checked before and inside the lock so concurrent calls release the
            // tokens only once.
            if (_disposed)
            {
                return;
            }
            List<HandlerSubscriptionToken> handlerSubscriptions;
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                // A copy is needed because each token's Dispose calls RemoveHandler, which changes
                // _handlers; tokens are disposed outside the lock.
                handlerSubscriptions = _handlers.ToList();
            }

            foreach(var handlerSubscription in handlerSubscriptions)
            {
                // Disposing the last token makes RemoveHandler close the server subscription;
                // tokens disposed earlier by their holders are already gone from the copy.
                handlerSubscription.Dispose();
            }
        }

        /// <summary>
        /// Токен подписки, которая освобождается при dispose самого токена.
        /// </summary>
        private class HandlerSubscriptionToken: IDisposable
        {
            /// <summary>
            /// Back-reference used to remove this token from its owner's list.
            /// </summary>
            private readonly MdmRegistryEventsHandler _owner;
            private bool _disposed;

            public HandlerSubscriptionToken(IMdmEventsHandler<T> subscriber, MdmRegistryEventsHandler owner)
            {
                _owner = owner;
                Handler = subscriber;
            }

            public IMdmEventsHandler<T>? Handler { get; }

            public bool Disposed => _disposed;

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                // The flag is set before removal, so a second Dispose returns early without
                // touching the owner again.
                _disposed = true;
                _owner.RemoveHandler(this);
            }
        }
    }
}
