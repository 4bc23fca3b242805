/*
 * Typed version record; Model is default(T) when no initializer sets it.
 */
namespace Cyriren.Mdm;

public class EntityVersion<T>
{
    public Guid Id { get; init; }
    public T Model { get; init; } = default!;
    public DateTime Created { get; init; }
    public string? CreatorLogin { get; init; }
    public string? SourceApplication { get; init; }
}
