/*
 * Declares an exception for input over a size limit, with the usual constructors for adding a
 * message or wrapping a cause.
 */
using System;
using System.Runtime.Serialization;

namespace PeterO.NetServer {
    /// <summary>
    /// Thrown when data being read in is too big. 
    /// </summary>
    [Serializable]
    public class DataTooBigException : Exception {
        public DataTooBigException() {
        }

        public DataTooBigException(string message) : base(message) {
        }

        public DataTooBigException(string message, Exception innerException)
            : base(message, innerException) {
        }

        /// <summary>
        /// Rebuilds the exception from serialized state, as the Serializable attribute needs for
        /// deserialization.
        /// </summary>
        protected DataTooBigException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }
}
