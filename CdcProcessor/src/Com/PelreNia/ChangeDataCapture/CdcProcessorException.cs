/*
 * Defines two exception types for the change data capture processor, each with the standard
 * message, inner-exception and deserialization constructors.
 */
using System;

namespace Com.PelreNia.ChangeDataCapture
{
	[Serializable()]
	public class CdcProcessorException : Exception
	{
	    public CdcProcessorException() : base() { }
		public CdcProcessorException(string message) : base(message) { }
        /// <summary>
        /// The cause becomes InnerException, so the original stack trace stays with it.
        /// </summary>
        public CdcProcessorException(string message, Exception cause) : base(message, cause) { }

        /// <summary>
        /// Lets serialization formatters rebuild the exception from stored data.
        /// </summary>
        protected CdcProcessorException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context )
            : base(info, context)
            { }
	}
	
	[Serializable()]
	public class MissingInformationException : Exception
	{
	    public MissingInformationException() : base() { }
		public MissingInformationException(string message) : base(message) { }
        public MissingInformationException(string message, Exception cause) : base(message, cause) { }

        protected MissingInformationException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context )
            : base(info, context)
            { }
	}
}
