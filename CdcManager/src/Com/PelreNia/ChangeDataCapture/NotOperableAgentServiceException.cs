namespace Com.PelreNia.ChangeDataCapture
{
	using System;
	
	/// A custom exception that is thrown when an attempt is made to operate the CDC Agent service, but it's in s state
	/// where it is not possible (i.e. a service is disabled or has not yet been installed).
	[Serializable]
	public class NotOperableAgentServiceException : System.Exception
	{
		#region Constructors
		
		/// Initializes a new object.
		public NotOperableAgentServiceException() : 
				base()
		{
		}
		
		/// Initializes a new object.
		/// The exception message.
		public NotOperableAgentServiceException(string message) : 
				base(message)
		{
		}
		
		/// Initializes a new object.
		/// The exception message.
		/// The original exception that was thrown.
		public NotOperableAgentServiceException(string message, Exception cause) : 
				base(message, cause)
		{
		}
		
		/// Initializes a new object using serialized data.
		/// Serialized information.
		/// The context to use during deserialization.
		protected NotOperableAgentServiceException(
				System.Runtime.Serialization.SerializationInfo info, 
				System.Runtime.Serialization.StreamingContext context) : 
				base(info, context)
		{
		}
		
		#endregion
	}
}
