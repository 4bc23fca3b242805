/*
 * Describes a server module and its client runtime: optional assembly bytes, an invalid flag, and
 * an error list that is empty when none is given.
 */
namespace Cyriren.Mdm;

public class MdmModule
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required MdmModuleClientRuntime Runtime { get; init; }
}

public class MdmModuleClientRuntime
{
    public byte[]? Assembly { get; init; }
    public bool Invalid { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
