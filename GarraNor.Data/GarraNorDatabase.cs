using System;
using System.Data.Common;
using System.Data;

namespace GarraNor.Data
{

    /**
     * Base class for Garranor databases. Implementations of this class can be 
     * used as a layer of abstraction over database-specific connection and 
     * command implementations.
     */
    public abstract class GarraNorDatabase
    {

        /**
         * The connection to the DBMS.
         */
        protected DbConnection _Connection;

        /**
         * The connection string to database.
         */
        protected string _ConnectionString;


        /**
         * Establish whether a specific implementation supports transactions.
         */
        public abstract bool SupportsTransactions();

        /**
         * Establish whether a specific implementation supports stored
         * procedures.
         */
        public abstract bool SupportsStoredProcedures();


        /**
         * Execute the specified command and return the result as a datset.
         * This should be overriden by specific implementations.
         */
        public abstract DataSet ExecuteDataSet( DbCommand Cmd );


        /**
         * Get the connection string.
         */
        public string GetConnectionString()
        {
            return _ConnectionString;
        }


        /**
         * Get the underlying database connection.
         */
        public virtual DbConnection GetConnection()
        {
            return _Connection;
        }

        /**
         * Get a command that will run the specified SQL string.
         */
        public virtual DbCommand GetSqlStringCommand( string SqlString )
        {
            // Opens the shared connection on first use, so callers never open it themselves.
            AssertOpen();

            DbCommand Cmd = _Connection.CreateCommand();
            Cmd.CommandType = CommandType.Text;
            Cmd.CommandText = SqlString;

            return Cmd;
        }

        /**
         * Get a command that will run the specified SQL string with arguments.
         * Each placeholder {n} of the format stands for the parameter @pn, 
         * which is bound to the n-th argument (a null one as an empty string).
         */
        public DbCommand GetSqlStringCommand( string SqlStringFormat, 
            params object[] Args )
        {
            // Placeholder names are positional: argument i is always bound as @p followed by i.
            string[] Names = new string[Args.Length];
            for ( int i = 0; i < Args.Length; i++ )
                Names[i] = "@p" + i;

            // string.Format only sees the parameter names and never the values, so argument text
            // cannot change the SQL. A literal brace in the format must be doubled.
            DbCommand Cmd = GetSqlStringCommand( 
                string.Format( SqlStringFormat, Names )
            );
            for ( int i = 0; i < Args.Length; i++ )
            {
                DbParameter Param = Cmd.CreateParameter();
                Param.ParameterName = Names[i];
                // A null argument is stored as an empty string, never as SQL NULL.
                Param.Value = Args[i] ?? string.Empty;
                Cmd.Parameters.Add( Param );
            }
            return Cmd;
        }


        /**
         * Get a command that will execute the specified stored procedure.
         */
        public virtual DbCommand GetStoredProcedtureCommand( 
            string StoredProcName )
        {
            AssertStoredProcedures();
            AssertOpen();

            DbCommand Cmd = _Connection.CreateCommand();
            Cmd.CommandType = CommandType.StoredProcedure;
            Cmd.CommandText = StoredProcName;
            
            return Cmd;
        }


        /**
         * Add an input parameter to the specified command.
         * Will throw a GarraNorDatabaseException if called on a database that 
         * doesn't support stored procedures.
         */
        public virtual DbParameter AddInParameter( DbCommand Cmd, 
            string ParamName, DbType ParamType, object Value )
        {
            // Adding parameters through this method requires stored procedure support, even on a
            // text command.
            AssertStoredProcedures();

            DbParameter Param = Cmd.CreateParameter();

            Param.DbType    = ParamType;
            Param.ParameterName  = ParamName;
            Param.Value     = Value;
            Param.Direction = ParameterDirection.Input;

            Cmd.Parameters.Add( Param );

            return Param;
        }

        /**
         * Add an input parameter to the specified command with a 
         * specified size (for strings)
         * Will throw a GarraNorDatabaseException if called on a database that 
         * doesn't support stored procedures.
         */
        public virtual DbParameter AddInParameter( DbCommand Cmd, 
            string ParamName, DbType ParamType, int Size, object Value )
        {
            AssertStoredProcedures();

			DbParameter Param = Cmd.CreateParameter();
			
			Param.DbType    = ParamType;
			Param.ParameterName  = ParamName;
			Param.Size      = Size;
			Param.Value     = Value;
			Param.Direction = ParameterDirection.Input;
			
			Cmd.Parameters.Add( Param );
			
			return Param;
        }

        /**
         * Execute the specified command and return the number of rows affected.
         */
        public int ExecuteNonQuery( DbCommand Cmd )
        {
            AssertOpen();

            return Cmd.ExecuteNonQuery();
        }

        /**
         * Execute the specified command in the given transaction and return 
         * the number of rows affected.
         */
        public virtual int ExecuteNonQuery( DbCommand Cmd, DbTransaction Txn )
        {
            AssertTransactions();
            AssertOpen();

            // Cmd stays enlisted in Txn after the call returns.
            Cmd.Transaction = Txn;
            return Cmd.ExecuteNonQuery();
        }

        /**
         * Executes command and returns data reader.
         */
        public DbDataReader ExecuteReader( DbCommand Cmd )
        {
            AssertOpen();

            return Cmd.ExecuteReader();
        }

        /**
         * Executes command and returns data reader.
         */
        public DbDataReader ExecuteReader( DbCommand Cmd, 
            CommandBehavior Behavior )
        {
            AssertOpen();

            return Cmd.ExecuteReader( Behavior );
        }

        /**
         * Execute the specified command and return the first column of the
         * first row, or the default value if there is none.
         */
        public T ExecuteScalar<T>( DbCommand Cmd, T DefaultValue )
        {
            AssertOpen();

            object Res = Cmd.ExecuteScalar();

            // (T)Res unboxes, so the value's runtime type must match T exactly; for example, an
            // int column read as long throws InvalidCastException.
            return ( Res == null || Res == DBNull.Value ) 
                ? DefaultValue
                : (T)Res;
        }

        

        /**
         * Begin a database transaction.
         * Will throw a GarraNorDatabaseException if called on a database that 
         * doesn't support transactions.
         */
        public virtual DbTransaction BeginTransaction()
        {
            AssertTransactions();
            AssertOpen();

            // The transaction belongs to the single shared connection, and every command run while
            // it is open must set Transaction to it.
            return _Connection.BeginTransaction();
        }


        /// <summary>
        /// Reassigns the connection string and reopens whenever the state is not Open. Any failure,
        /// such as a bad connection string, is wrapped in GarraNorDatabaseException.
        /// </summary>
        private void AssertOpen()
        {
            try
            {
                if ( _Connection.State != ConnectionState.Open )
                {
                    _Connection.ConnectionString = _ConnectionString;
                    _Connection.Open();
                }
            }
            catch ( System.Exception Ex )
            {
                throw new GarraNorDatabaseException( Ex );
            }
        }

        private void AssertTransactions()
        {
            if ( !SupportsTransactions() )
            {
                throw new GarraNorDatabaseException(
                    "The specified DBMS doesn't support transactions"
                );
            }
        }

        private void AssertStoredProcedures()
        {
            if ( !SupportsStoredProcedures() )
            {
                throw new GarraNorDatabaseException(
                    "The specified DBMS doesn't support stored procedures"
                );
            }
        }

    }
}
