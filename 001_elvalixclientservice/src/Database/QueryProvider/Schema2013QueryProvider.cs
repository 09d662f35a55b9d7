/*
 * Uses the base provider's queries unchanged, only passing Version2013 to the base.
 */
using daldenia.Performance;

namespace daldenia.Database.QueryProvider
{
    public class Schema2013QueryProvider : QueryProvider
    {
        public Schema2013QueryProvider(PerformanceManager performanceManager) : base(performanceManager, QueryProviderVersion.Version2013)
        {
        }
    }
}
