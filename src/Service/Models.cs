/*
 * Request and reply shapes for saving and searching models. BaseHttpService sends and reads them
 * as JSON with case-insensitive names and enums as strings.
 */
namespace Cyriren.Mdm.Service;

internal record SaveModelRequest
{
	public Guid ModelId { get; init; }
	public string ModelType { get; init; } = null!;
	public string ModelJson { get; init; } = null!;
}

internal record SaveModelResponse
{
	public MdmEntity Entity { get; init; }
}

internal class SearchModelsRequest
{
	public string EntityType { get; init; }
	public string? Query { get; init; }
	public int Count { get; init; }
}

internal class SearchModelsResponse
{
	public List<MdmEntity> Entities { get; init; }
}
