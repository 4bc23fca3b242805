namespace Cyriren.Mdm.Events;

/// <summary>
/// Receives the messages that the server sends about records and modules.
/// </summary>
internal interface IMdmEventsHandler
{
	Task HandleEntityEvent(EntityEventMessage message);

	Task HandleModuleEvent(ModuleEventMessage message);
}
