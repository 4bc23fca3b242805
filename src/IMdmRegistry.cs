namespace Cyriren.Mdm;

/// <summary>
/// Реестр MDM-сущностей одного типа.
/// </summary>
/// <typeparam name="T">Тип модели сущности.</typeparam>
public interface IMdmRegistry<T>
{
    /// <summary>
    /// Возвращает сущность по идентификатору вместе с найденной версией.
    /// </summary>
    /// <param name="id">Уникальный идентификатор сущности.</param>
    /// <param name="cancellation">Токен отмены.</param>
    /// <returns>Сущность или null, если она не найдена.</returns>
    Task<EntityWithVersion<T>?> GetById(Guid id, CancellationToken cancellation);

    /// <summary>
    /// Возвращает все сущности этого типа.
    /// </summary>
    /// <param name="cancellation">Токен отмены.</param>
    Task<List<Entity<T>>> LoadAll(CancellationToken cancellation);

    /// <summary>
    /// Ищет сущности этого типа по строке.
    /// </summary>
    /// <param name="pattern">Строка поиска.</param>
    /// <param name="count">Наибольшее число сущностей в ответе.</param>
    /// <param name="cancellation">Токен отмены.</param>
    Task<List<Entity<T>>> Search(string pattern, int count, CancellationToken cancellation);

    /// <summary>
    /// Создает сущность или добавляет ей новую версию модели.
    /// </summary>
    /// <param name="model">Модель сущности.</param>
    /// <param name="cancellation">Токен отмены.</param>
    /// <returns>Сохраненная сущность.</returns>
    Task<Entity<T>?> CreateOrUpdate(T model, CancellationToken cancellation);

    Task<bool> Delete(Guid id, CancellationToken cancellation);

    IDisposable SubscribeOnEvents(IMdmEventsHandler<T> handler);
}
