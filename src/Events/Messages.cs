using System.Text.Json.Serialization;

namespace Cyriren.Mdm.Events;

/// <summary>
/// Сообщение об изменении сущности.
/// </summary>
internal record EntityEventMessage
{
	/// <summary>
	/// Уникальный идентификатор сущности.
	/// </summary>
	public Guid EntityId { get; init; }
	/// <summary>
	/// Тип сущности.
	/// </summary>
	public string EntityType { get; init; } = null!;
	/// <summary>
	/// Событие.
	/// </summary>
	public EntityEventType EventType { get; init; }
}

/// <summary>
/// Сообщение об изменении модуля.
/// </summary>
internal record ModuleEventMessage()
{
	/// <summary>
	/// Идентификатор загруженного бандла модулей с сервера.
	/// </summary>
	public required string ModuleBundleId { get; init; }
	/// <summary>
	/// Событие.
	/// </summary>
	public required ModuleEventType EventType { get; init; }
}
