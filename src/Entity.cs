/*
 * Typed entity whose ActualVersion holds a model of type T.
 */
namespace Cyriren.Mdm;

public class Entity<T>
{
    public Guid Id { get; init; }
    public string TypeName { get; init; } = null!;
    public EntityVersion<T> ActualVersion { get; init; } = null!;
    public DateTime Created { get; init; }
}
