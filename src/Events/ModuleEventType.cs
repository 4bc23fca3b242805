namespace Cyriren.Mdm.Events;

/// <summary>
/// Событие бандла модулей.
/// </summary>
internal enum ModuleEventType
{
	DraftSaved,
	Published
}
