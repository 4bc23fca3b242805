/*
 * Entity as the MDM server returns it, with its current version.
 */
namespace Cyriren.Mdm;

internal class MdmEntity
{
    public Guid Id { get; init; }
    public MdmEntityVersion Version { get; init; } = null!;
    public DateTime Created { get; init; }
}
