using System;
using System.Data.SqlClient;

namespace daldenia.Database
{
    public class Query
    {
        public string Sql { get; private set; }

        private Action<SqlDataReader> SuccessCallback;
        private Action<DatabaseQueryException> ErrorCallback;
        private Action<SqlCommand> PrepareCallback;

        public Query(string sql, Action<SqlDataReader> successCallback, Action<DatabaseQueryException> errorCallback, Action<SqlCommand> prepareCallback = null)
        {
            this.Sql = sql;
            this.SuccessCallback = successCallback;
            this.ErrorCallback = errorCallback;
            this.PrepareCallback = prepareCallback;
        }

        public void Prepare(SqlCommand command)
        {
            this.PrepareCallback?.Invoke(command);
        }

        public void Success(SqlDataReader reader)
        {
            this.SuccessCallback?.Invoke(reader);
        }

        public void Error(DatabaseQueryException exception)
        {
            this.ErrorCallback?.Invoke(exception);
        }
    }
}
