/*
 * Three values classifying an assembly's potential need for API updating.
 */
namespace AssemblyUpdater.Extensions 
{
    public enum AssemblyObsoleteAPIUsageState 
    {
        NoReferencesToAssembliesWithUpdaterConfig,
        MarkedAsUptoDate,
        PotentialCandidateForUpdating
    }
}
