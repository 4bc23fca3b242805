namespace Cyriren.Mdm;

// Сущность обязательно с актуальной версией в Version
public class EntityWithVersion<T> : Entity<T>
{
    /// <summary>
    /// Holds a version of the record in addition to the inherited ActualVersion.
    /// </summary>
    public EntityVersion<T> Version { get; init; } = null!;
}
