/*
 * Adapts optional callbacks to the entity event handler interface. Each event calls its delegate
 * if one was given and otherwise returns a completed task, so events without a delegate are
 * silently ignored.
 */
namespace Cyriren.Mdm;

public class MdmEventsHandler<T>(
    Func<Entity<T>, CancellationToken, Task>? onCreatedDelegate = null,
    Func<Entity<T>, CancellationToken, Task>? onUpdatedDelegate = null,
    Func<Guid, CancellationToken, Task>? onDeletedDelegate = null
) : IMdmEventsHandler<T>
{
    private readonly Func<Entity<T>, CancellationToken, Task>? _onCreatedDelegate = onCreatedDelegate;
    private readonly Func<Entity<T>, CancellationToken, Task>? _onUpdatedDelegate = onUpdatedDelegate;
    private readonly Func<Guid, CancellationToken, Task>? _onDeletedDelegate = onDeletedDelegate;

    /// <summary>
    /// Equivalent to passing no delegates, which makes every event a no-op.
    /// </summary>
    public MdmEventsHandler() : this(null, null, null) {}

    /// <summary>
    /// The only virtual event, so a subclass can replace update handling but not create or delete
    /// handling.
    /// </summary>
    public virtual Task OnEntityUpdated(Entity<T> entity, CancellationToken cancellation) =>
        _onUpdatedDelegate != null
            ? _onUpdatedDelegate(entity, cancellation)
            : Task.CompletedTask;

    public Task OnEntityCreated(Entity<T> entity, CancellationToken cancellation) =>
        _onCreatedDelegate != null
            ? _onCreatedDelegate(entity, cancellation)
            : Task.CompletedTask;

    public Task OnEntityDeleted(Guid entityId, CancellationToken cancellation) => 
        _onDeletedDelegate != null
            ? _onDeletedDelegate(entityId, cancellation)
            : Task.CompletedTask;
}
