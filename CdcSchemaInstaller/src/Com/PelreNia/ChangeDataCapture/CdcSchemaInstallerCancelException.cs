/*
 * A serializable exception type whose four constructors only pass their arguments to the matching
 * Exception constructor; it adds no state of its own.
 */
using System;

namespace Com.PelreNia.ChangeDataCapture
{
    [Serializable]
    public class CdcSchemaInstallerCancelException : Exception
    {
        public CdcSchemaInstallerCancelException()
        {
        }

        public CdcSchemaInstallerCancelException(String message)
            : base(message)
        {
        }

        public CdcSchemaInstallerCancelException(String message, Exception cause)
            : base(message, cause)
        {
        }

        /// <summary>
        /// Runs when an instance is deserialized, restoring the base Exception fields from info.
        /// </summary>
        protected CdcSchemaInstallerCancelException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
