namespace Cyriren.Mdm;

/// <summary>
/// Клиент MDM-сервера: сохранение, чтение, список и удаление сущностей по имени их типа.
/// </summary>
public interface IMdmClient
{
    Task<Entity?> CreateOrUpdate(object model, CancellationToken cancellation);

    Task<Entity?> GetById(string entityType, Guid id, CancellationToken cancellation);

    Task<List<Entity>> LoadAll(string entityType, CancellationToken cancellation);

    Task<bool> Delete(string entityType, Guid id, CancellationToken cancellation);

    /// <summary>
    /// Типизированный реестр сущностей модели <typeparamref name="T"/>.
    /// </summary>
    IMdmRegistry<T> GetRegistry<T>();
}
