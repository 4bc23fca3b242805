/*
 * Sends the three module requests as POSTs through BaseHttpService, each to its own path under the
 * configured MDM route: modules/load, modules/publish and modules/draft. PostAsync reads each
 * answer into the matching response type.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Cyriren.Mdm.Service.Modules;

namespace Cyriren.Mdm.Service.Http;

/// <summary>
/// Posts the module requests under the MDM route, as HttpMdmServer does for records.
/// </summary>
internal class HttpMdmServerModules : BaseHttpService, IMdmServerModules
{
	/// <summary>
	/// The services, options and logger pass unchanged to the base class.
	/// </summary>
	public HttpMdmServerModules(
		IServiceProvider serviceProvider,
		IOptions<MdmClientOptions> options,
		ILogger<HttpMdmServerModules> logger)
		: base(serviceProvider, options, logger)
	{
	}

	public async Task<LoadModulesResponse> LoadModules(LoadModulesRequest request, CancellationToken cancellation)
	{
		return await PostAsync<LoadModulesResponse>("modules/load", request, cancellation: cancellation);
	}

	public async Task<PublishModuleResponse> PublishModule(PublishModuleRequest request, CancellationToken cancellation)
	{
		return await PostAsync<PublishModuleResponse>("modules/publish", request, cancellation: cancellation);
	}

	public async Task<SaveModuleDraftResponse> SaveModuleDraft(SaveModuleDraftRequest request, CancellationToken cancellation)
	{
		return await PostAsync<SaveModuleDraftResponse>("modules/draft", request, cancellation: cancellation);
	}
}
