/*
 * Lists the query provider versions a database query provider can target.
 */
namespace daldenia.Database.QueryProvider
{
    public enum QueryProviderVersion
    {
        Version2010,
        Version2013,
        Version2022
    }
}
