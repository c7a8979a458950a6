using System;

namespace GarraNor.Data
{

    /**
     * Exceptions thrown by the Garranor data layer.
     */
    public class GarraNorDatabaseException : Exception
    {

        /**
         * Create a new exception with no message.
         */
        public GarraNorDatabaseException() : base()
        {
        }

        /**
         * Create a new exception with the specified message.
         */
        public GarraNorDatabaseException( string Message ) : base(Message)
        {
        }

        /**
         * Create a new exception with the specified message and the specified
         * inner cause.
         */
        public GarraNorDatabaseException( string Message, Exception Cause ) 
            : base( Message, Cause )
        {
        }

        /**
         * Create a new exception with an empty message that wraps the specified
         * inner cause.
         */
        public GarraNorDatabaseException( Exception Cause ) 
            : base ("", Cause)
        {
        }

    }
}
