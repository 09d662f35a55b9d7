/*
 * Gathers the performances of one robot or installation under its uuid, which is serialized as the
 * bag's "id".
 */
using System.Collections.Generic;

namespace daldenia.Performance
{
    public class PerformanceBag
    {

        public string Id { get; private set; }

        public List<Performance> Performances { get; private set; } = new List<Performance>();

        public PerformanceBag(string id)
        {
            Id = id;
        }

        public void AddPerformance(Performance performance)
        {
            Performances.Add(performance);
        }

    }
}
