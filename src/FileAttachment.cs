/*
 * Attached file reference; FileName is required at initialization, Id is optional.
 */
namespace Cyriren.Mdm;

public class FileAttachment
{
    public Guid Id { get; init; }
    public required string FileName { get; init; }
}
