/*
 * Names each performance figure and the SQL aggregate that computes it. The name is also the key
 * under which Performance stores the value, so it becomes the field name in the serialized
 * payload.
 */
namespace daldenia.Performance
{
    public class PerformanceMeasure
    {

        /// <summary>
        /// Each static property builds a new instance on every read, so two reads are never the
        /// same object; compare measures by Name.
        /// </summary>
        public static PerformanceMeasure Production { get { return new PerformanceMeasure("production", "SUM"); } }

        public static PerformanceMeasure UsefulProduction { get { return new PerformanceMeasure("useful_production", "SUM"); } }

        public static PerformanceMeasure UselessProduction { get { return new PerformanceMeasure("useless_production", "SUM"); } }

        public static PerformanceMeasure CellCount { get { return new PerformanceMeasure("cell_count", "AVG"); } }

        public static PerformanceMeasure Duration { get { return new PerformanceMeasure("duration", "AVG"); } }

        public static PerformanceMeasure MilkingCount { get { return new PerformanceMeasure("milking_count", "COUNT"); } }

        public static PerformanceMeasure Mdi { get { return new PerformanceMeasure("mdi", "AVG"); } }

        public static PerformanceMeasure MdiOutCount { get { return new PerformanceMeasure("mdi_out_count", "SUM"); } }

        public static PerformanceMeasure MisfireCount { get { return new PerformanceMeasure("misfire_count", "SUM"); } }

        public static PerformanceMeasure KickoffCount { get { return new PerformanceMeasure("kickoff_count", "SUM"); } }

        public static PerformanceMeasure PassageCount { get { return new PerformanceMeasure("passage_count", "SUM"); } }

        public static PerformanceMeasure CowCount { get { return new PerformanceMeasure("cow_count", "COUNT"); } }

        public static PerformanceMeasure ReferenceYield { get { return new PerformanceMeasure("reference_yield", "AVG"); } }

        public static PerformanceMeasure FeedConsumption { get { return new PerformanceMeasure("feed_consumption", "SUM"); } }

        public static PerformanceMeasure AdjustedMisfireCount { get { return new PerformanceMeasure("adjusted_misfire_count", "SUM"); } }



        public string Name { get; private set; }

        public string Aggregation { get; private set; }

        public PerformanceMeasure(string name, string aggregation)
        {
            Name = name;
            Aggregation = aggregation;
        }

        /// <summary>
        /// Builds one SELECT column. For example, Production.SelectClause("x") returns "SUM(x) AS
        /// production".
        /// </summary>
        public string SelectClause(string columnOrCondition)
        {
            return Aggregation + "(" + columnOrCondition + ") AS " + Name;
        }

    }
}
