namespace Com.PelreNia.ChangeDataCapture {
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The Change Data Viewer tool custom exception type.
    /// </summary>
    [Serializable()]
    public class CdcViewerException
        : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CdcViewerException"/> class.
        /// </summary>
        public CdcViewerException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CdcViewerException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public CdcViewerException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CdcViewerException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="cause">The cause.</param>
        public CdcViewerException(string message, Exception cause)
            : base(message, cause)
        {
        }
    
        /// <summary>
        /// Initializes a new instance of the <see cref="CdcViewerException"/> class.
        /// </summary>
        /// <param name="info">The information.</param>
        /// <param name="context">The context.</param>
        protected CdcViewerException(SerializationInfo info, StreamingContext context)
            : base(info, context) 
        {
        }
    }
}
