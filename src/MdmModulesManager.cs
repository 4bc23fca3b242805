/*
 * Thin wrapper over the server's module endpoints: it loads the module list, publishes a module
 * bundle and saves a module draft, each with one server call. A failed publish or draft save
 * becomes an exception, while a missing module list becomes an empty result.
 */
using Microsoft.Extensions.Logging;
using Cyriren.Mdm.Service;
using Cyriren.Mdm.Service.Modules;

namespace Cyriren.Mdm;

internal class MdmModulesManager : IMdmModulesManager
{
    private readonly IMdmServer _server;
    private readonly ILogger<MdmModulesManager> _logger;

    public MdmModulesManager(ILogger<MdmModulesManager> logger, IMdmServer server)
    {
        _server = server;
        _logger = logger;
    }
    
    public async Task<IReadOnlyList<MdmModule>> LoadMdmModules(CancellationToken cancellationToken)
    {
        var request = new LoadModulesRequest();
        var response = await _server.Modules.LoadModules(request, cancellationToken);

        // A null response is treated as no modules rather than as an error.
        if (response == null)
            return Array.Empty<MdmModule>();
        
        // The server's list is returned directly, without filtering out modules marked invalid.
        return response.Modules;
    }

    public async Task PublishModule(string moduleBundleId, CancellationToken cancellationToken)
    {
        var request = new PublishModuleRequest
        {
            ModuleBundleId = moduleBundleId,
        };

        var response = await _server.Modules.PublishModule(request, cancellationToken);
        // A null response throws, and so does an unsuccessful result.
        if (response.IsSuccess)
            return;

        // The message names only the bundle id; nothing from the response is included.
        throw new Exception($"Не удалось опубликовать модуль '{moduleBundleId}'");
    }
    
    public async Task SaveModuleDraft(string moduleBundleId, string moduleJson, CancellationToken cancellationToken)
    {
        var request = new SaveModuleDraftRequest
        {
            ModuleBundleId = moduleBundleId,
            ModuleJson = moduleJson,
        };

        var response = await _server.Modules.SaveModuleDraft(request, cancellationToken);
        // As with publishing, a failed draft save throws.
        if (response.IsSuccess)
            return;

        throw new Exception($"Не удалось сохранить черновик описания модуля '{moduleBundleId}'");
    }
}
