namespace Cyriren.Mdm;

/// <summary>
/// Loads, publishes and saves drafts of extension modules.
/// </summary>
public interface IMdmModulesManager
{
    Task<IReadOnlyList<MdmModule>> LoadMdmModules(CancellationToken cancellationToken);

    Task PublishModule(string moduleBundleId, CancellationToken cancellationToken);

    Task SaveModuleDraft(string moduleBundleId, string moduleJson, CancellationToken cancellationToken);
}
