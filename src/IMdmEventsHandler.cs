namespace Cyriren.Mdm;

/// <summary>
/// Receives the record events of one registry.
/// </summary>
public interface IMdmEventsHandler<T>
{
    Task OnEntityCreated(Entity<T> entity, CancellationToken cancellation);

    Task OnEntityUpdated(Entity<T> entity, CancellationToken cancellation);

    Task OnEntityDeleted(Guid entityId, CancellationToken cancellation);
}
