using System;
using System.Data;
using System.Data.SqlClient;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Data
{
    public static class SqlConnectionExtension
    {
        /// <summary>
        /// Logs the state changes of the connection (once, however often it is called)
        /// </summary>
        public static void MonitorConnection(this SqlConnection connection)
        {
            connection.StateChange -= Connection_StateChange;
            connection.StateChange += Connection_StateChange;
        }

        /// <summary>
        /// The same for a connection known by its interface; only SQL connections report their state
        /// </summary>
        public static void MonitorConnection(this IDbConnection connection)
        {
            SqlConnection sqlConnection = connection as SqlConnection;
            if (sqlConnection != null)
                sqlConnection.MonitorConnection();
        }

        private static void Connection_StateChange(object sender, StateChangeEventArgs e)
        {
            SqlConnection connection = sender as SqlConnection;
            DataManager.Monitoring.Log(string.Format("Connection to {0}/{1}: {2} -> {3}", connection.DataSource, connection.Database, e.OriginalState, e.CurrentState), "SqlConnection", MonitoringLevel.Data);
        }
    }
}
