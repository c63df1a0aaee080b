/*
 * Defines the exception that OnlineClient.ReadLine throws when one incoming line grows past its
 * byte limit; the client thread catches it and ends that session.
 */
using System;
using System.Runtime.Serialization;
namespace NetServer
{
	[Serializable]
	public class DataTooBigException : Exception
	{
		public DataTooBigException() : base() { }
		public DataTooBigException(string message) : base(message) { }
		public DataTooBigException(string message, Exception innerException) : base(message, innerException) { }

		protected DataTooBigException(SerializationInfo info, StreamingContext context)
	        : base(info, context) { }
	}
}
