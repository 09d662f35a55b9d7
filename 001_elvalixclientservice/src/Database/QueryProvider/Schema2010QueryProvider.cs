/*
 * SQL text for the 2010 database schema, overriding the base provider's queries for circulation,
 * milking data, reference yield and feed consumption. Each query filters on an interval that
 * excludes @fromAt and includes @toAt. The {0} slot is left in the text for a list of Device.OID
 * values to be inserted later.
 */
using daldenia.Performance;

namespace daldenia.Database.QueryProvider
{
    public class Schema2010QueryProvider : QueryProvider
    {
        public Schema2010QueryProvider(PerformanceManager performanceManager) : base(performanceManager, QueryProviderVersion.Version2010)
        {
        }

        protected override string GetCirculationQuerySql()
        {
            // COUNT of the Animal column counts location rows with a non-null animal, not distinct
            // animals.
            return @"SELECT
                    COUNT(AnimalLocation.Animal) AS circulation_number
                FROM
                    AnimalLocation
                WHERE
                    AnimalLocation.SystemEntryTimeStamp > @fromAt AND AnimalLocation.SystemEntryTimeStamp <= @toAt";
        }

        protected override string GetMilkingDatasQuerySql()
        {
            // Each measure's SelectClause wraps the given expression. A destination of 1 marks
            // useful milk and any other destination marks useless milk. Zero cell counts and zero
            // Mdi become NULL rather than zero. An Mdi above 1.7 flags the session.
            string[] selectClauses = new string[]
            {
                PerformanceMeasure.Production.SelectClause("SessionMilkYield.TotalYield"),
                PerformanceMeasure.UsefulProduction.SelectClause("CASE WHEN SessionMilkYield.Destination = 1 THEN SessionMilkYield.TotalYield ELSE 0 END"),
                PerformanceMeasure.UselessProduction.SelectClause("CASE WHEN SessionMilkYield.Destination != 1 THEN SessionMilkYield.TotalYield ELSE 0 END"),
                PerformanceMeasure.CellCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Occ = 0 THEN NULL ELSE VoluntarySessionMilkYield.Occ END"),
                PerformanceMeasure.Duration.SelectClause("DATEDIFF(second, AnimalHistoricalData.DateAndTime, AnimalHistoricalData.EndTime)"),
                PerformanceMeasure.MilkingCount.SelectClause("SessionMilkYield.OID"),
                PerformanceMeasure.Mdi.SelectClause("CASE WHEN VoluntarySessionMilkYield.Mdi = 0 THEN NULL ELSE VoluntarySessionMilkYield.Mdi END"),
                PerformanceMeasure.MdiOutCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Mdi > 1.7 THEN 1 ELSE 0 END"),
                PerformanceMeasure.MisfireCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Incomplete = 0 THEN 0 ELSE 1 END"),
                PerformanceMeasure.AdjustedMisfireCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Incomplete = 0 THEN 0 ELSE (CASE WHEN (SessionMilkYield.TotalYield/NULLIF(SessionMilkYield.ExpectedYield, 0)) >= @adjustedMisfireExpectedYieldRatio THEN 0 ELSE 1 END) END"),
                PerformanceMeasure.KickoffCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Kickoff = 0 THEN 0 ELSE 1 END"),
                PerformanceMeasure.CowCount.SelectClause("DISTINCT AnimalHistoricalData.BasicAnimal"),
            };
            // AdjustedMisfireCount counts an incomplete session unless yield divided by expected
            // yield reaches @adjustedMisfireExpectedYieldRatio. With a ratio of 0.8, a yield of 9
            // against 10 expected gives 0.9 and is not counted. A zero expected yield gives a NULL
            // ratio, so that session is counted. Sessions are selected by EndTime.
            return @"SELECT " + string.Join(",", selectClauses) + @"
                FROM
                    AnimalHistoricalData
                JOIN
                    SessionMilkYield ON (AnimalHistoricalData.OID = SessionMilkYield.OID)
                JOIN
                    Device ON (AnimalHistoricalData.Device = Device.OID)
                JOIN
                    VoluntarySessionMilkYield ON (VoluntarySessionMilkYield.OID = SessionMilkYield.OID)
                WHERE
                    AnimalHistoricalData.EndTime > @fromAt AND AnimalHistoricalData.EndTime <= @toAt AND Device.OID IN ({0})";
        }

        protected override string GetReferenceYieldQuerySql()
        {
            // Devices are linked through the herd of the animal's group, so a row repeats once per
            // listed device in that herd; repeating every row the same number of times leaves the
            // average unchanged.
            return @"SELECT
                AVG(DailyMilk.TotalYield) AS yield
            FROM
                AnimalHistoricalData
            JOIN
                DailyMilk ON (AnimalHistoricalData.OID = DailyMilk.OID)
            JOIN
                AnimalGroup AS _Group ON (AnimalHistoricalData.AnimalGroup = _Group.OID)
            JOIN
                Device ON (Device.Herd = _Group.Herd)
            WHERE
                AnimalHistoricalData.DateAndTime > @fromAt AND AnimalHistoricalData.DateAndTime <= @toAt AND Device.OID IN ({0})";
        }

        protected override string GetFeedConsumptionQuerySql()
        {
            // The device filter sits in the join condition, which for an inner join keeps the same
            // rows as filtering in WHERE.
            return @"SELECT
                SUM(FeedConsumption.Consumed) AS consumption
            FROM
                AnimalHistoricalData
            JOIN
                AnimalFeedConsumed AS FeedConsumption ON (FeedConsumption.OID = AnimalHistoricalData.OID)
            JOIN
                AnimalGroup AS _Group ON (AnimalHistoricalData.AnimalGroup = _Group.OID)
            JOIN
                Device ON (Device.Herd = _Group.Herd AND Device.OID IN ({0}))
            WHERE
                AnimalHistoricalData.DateAndTime > @fromAt AND AnimalHistoricalData.DateAndTime <= @toAt";
        }
    }
}
