/*
 * Module requests to the MDM server; each call sends one request object and returns the server's
 * response for it.
 */
namespace Cyriren.Mdm.Service.Modules;

/// <summary>
/// Module calls of the MDM server.
/// </summary>
internal interface IMdmServerModules
{
	Task<LoadModulesResponse> LoadModules(LoadModulesRequest request, CancellationToken cancellationToken);

	Task<PublishModuleResponse> PublishModule(PublishModuleRequest request, CancellationToken cancellationToken);

	Task<SaveModuleDraftResponse> SaveModuleDraft(SaveModuleDraftRequest request, CancellationToken cancellationToken);
}
