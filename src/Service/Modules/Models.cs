/*
 * Request and reply shapes for the module calls. Publishing and saving a draft report the outcome
 * through IsSuccess, with an optional ErrorMessage. LoadModulesRequest has no members, so it is
 * sent as an empty JSON object.
 */
namespace Cyriren.Mdm.Service.Modules;

internal record LoadModulesRequest;

internal record LoadModulesResponse
{
	public required List<MdmModule> Modules { get; init; }
}

internal record PublishModuleRequest
{
	public required string ModuleBundleId { get; init; }
}

internal record PublishModuleResponse
{
	public required bool IsSuccess { get; init; }

	public string? ErrorMessage { get; init; }
}

internal record SaveModuleDraftRequest
{
	public required string ModuleBundleId { get; init; }

	public required string ModuleJson { get; init; }
}

internal record SaveModuleDraftResponse
{
	public required bool IsSuccess { get; init; }

	public string? ErrorMessage { get; init; }
}
