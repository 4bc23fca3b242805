/*
 * JSON request body naming an entity, by id and type, whose versions are requested.
 */
using System.Text.Json.Serialization;

namespace Cyriren.Mdm.Service;

public sealed class GetAllVersionsRequest
{
    [JsonPropertyName("entityId")]
    public Guid EntityId { get; set; }

    [JsonPropertyName("entityType")]

    public string EntityType { get; set; }
}
