/*
 * A second serializable exception type, distinct from the cancel one so a catch block can tell
 * them apart; each constructor forwards to Exception.
 */
using System;

namespace Com.PelreNia.ChangeDataCapture
{
    [Serializable]
    public class CdcSchemaInstallerException : Exception
    {
        public CdcSchemaInstallerException()
        {
        }

        public CdcSchemaInstallerException(String message)
            : base(message)
        {
        }

        /// <summary>
        /// The cause becomes InnerException, keeping the original error and its stack trace
        /// reachable.
        /// </summary>
        public CdcSchemaInstallerException(String message, Exception cause)
            : base(message, cause)
        {
        }

        protected CdcSchemaInstallerException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
