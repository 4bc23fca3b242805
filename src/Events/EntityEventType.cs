namespace Cyriren.Mdm.Events;

/// <summary>
/// Событие сущности.
/// </summary>
internal enum EntityEventType
{
	Created,
	Updated,
	Deleted
}
