/*
 * JSON reply listing version ids; the list starts empty, not null.
 */
using System.Text.Json.Serialization;

namespace Cyriren.Mdm.Service;

public sealed class GetAllVersionsResponse
{
    [JsonPropertyName("versionsIds")]
    public List<Guid> VersionsIds { get; set; } = [];
}
