using System.Data.Common;
using System.Data;
using System.Data.SqlClient;

namespace GarraNor.Data
{
    /**
     * Data layer wrapper for special access to Microsoft SQL Server (MSSQL) 
     * databases.
     */
    public class KnowITMSSQLDatabase : GarraNorDatabase
    {

        /**
         * Create a new instance of a Microsoft SQL database.
         */
        public KnowITMSSQLDatabase( string ConnectionString )
        {
            _ConnectionString = ConnectionString;
            _Connection       = new SqlConnection();
        }


        /**
         * MSSQL does support stored procedures.
         */
        public override bool SupportsStoredProcedures()
        {
            return true;
        }

        /**
         * MSSQL does support transactions.
         */
        public override bool SupportsTransactions()
        {
            return true;
        }

        /**
         * Execute the specified command and return the result as a dataset.
         */
        public override DataSet ExecuteDataSet( DbCommand Cmd )
        {
            SqlDataAdapter Adapter = new SqlDataAdapter();
            
            // The cast throws InvalidCastException unless Cmd is a SqlCommand, so only commands
            // built for SQL Server can be passed here.
            Adapter.SelectCommand = (SqlCommand)Cmd;

            DataSet Set = new DataSet();

            // Fill opens the command's connection if it is closed and closes it afterwards; an
            // already open connection stays open.
            Adapter.Fill( Set );

            return Set;
        }

    }
}
