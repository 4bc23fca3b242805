using Cyriren.Mdm.Events;
using Cyriren.Mdm.Service.Modules;
using System;
using System.Collections.Generic;

namespace Cyriren.Mdm.Service;

/// <summary>
/// MDM-сервер: модели сущностей, модули и события.
/// </summary>
internal interface IMdmServer
{
    IMdmServerModules Modules { get; }

    Task<GetModelResponse> Get(GetModelRequest request, CancellationToken cancellationToken);

    Task<LoadAllModelsResponse> All(LoadAllModelsRequest request, CancellationToken cancellationToken);

    Task<SearchModelsResponse> Search(SearchModelsRequest request, CancellationToken cancellationToken);

    Task<SaveModelResponse> Save(SaveModelRequest request, CancellationToken cancellationToken);

    Task<DeleteModelResponse> Delete(DeleteModelRequest request, CancellationToken cancellationToken);

    IDisposable SubscribeOnEvents(IMdmEventsHandler subscriber);
}

/// <summary>
/// Запрос на получение модели MDM-сущности по ее типу и идентификатору.
/// </summary>
internal class GetModelRequest
{
    /// <summary>
    /// Тип сущности, к которому относится модель.
    /// </summary>
    public string EntityType { get; init; } = null!;

    /// <summary>
    /// Уникальный идентификатор сущности.
    /// </summary>
    public Guid EntityId { get; init; }
}

/// <summary>
/// Ответ на получение модели MDM-сущности.
/// </summary>
internal class GetModelResponse
{
    /// <summary>
    /// Актуальная MDM-сущность.
    /// </summary>
    public MdmEntity Entity { get; init; } = null!;

    /// <summary>
    /// Нормализованная версия модели, по которой была найдена сущность.
    /// </summary>
    /// <remarks>
    /// Может совпадать с <see cref="MdmEntity.Version"/>, если запрос был выполнен по тому же профилю версий, что и актуальная версия сущности.
    /// </remarks>
    public MdmEntityVersion MatchedVersion { get; init; } = null!;
}

/// <summary>
/// Запрос на получение списка всех MDM-сущностей указанного типа.
/// </summary>
internal record LoadAllModelsRequest
{
    /// <summary>
    /// Тип сущностей, которые нужно получить.
    /// </summary>
    public string EntityType { get; init; } = null!;
}

/// <summary>
/// Ответ со списком MDM-сущностей указанного типа.
/// </summary>
internal record LoadAllModelsResponse()
{
    /// <summary>
    /// Список найденных MDM-сущностей.
    /// </summary>
    public required List<MdmEntity> Entities { get; init; } = [];
}

/// <summary>
/// Запрос на удаление MDM-сущности.
/// </summary>
internal class DeleteModelRequest
{
    /// <summary>
    /// Тип сущности, которую нужно удалить.
    /// </summary>
    public string EntityType { get; init; } = null!;

    /// <summary>
    /// Уникальный идентификатор сущности.
    /// </summary>
    public Guid EntityId { get; init; }
}

/// <summary>
/// Ответ на запрос удаления MDM-сущности.
/// </summary>
internal class DeleteModelResponse
{
    /// <summary>
    /// Уникальный идентификатор версии модели, созданной в результате удаления сущности.
    /// </summary>
    /// <remarks>
    /// Удаление атомарно создает удаляющую версию модели, затем добавляет эту версию в профиль сущности и делает его актуальным.
    /// </remarks>
    public Guid? VersionId { get; init; }
}
