using System;
using System.Runtime.Serialization;

namespace aspNetIMAP {
    [Serializable]
    [CLSCompliant(true)]
    public class IMAPException : ApplicationException {
        public IMAPException() : base() {
        }

        public IMAPException(string errorMessage) : base(errorMessage) {
        }

        /// <summary>
        /// The runtime calls this constructor to rebuild the exception from SerializationInfo when
        /// deserializing; the Serializable attribute alone does not supply it.
        /// </summary>
        public IMAPException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        public IMAPException(string errorMessage, Exception exception)
            : base(errorMessage, exception) {
        }
    }

    /// <summary>
    /// Derives from ApplicationException rather than IMAPException, so a catch for IMAPException
    /// does not see a cancellation; handlers must catch it separately.
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public class IMAPConnectionCancelledException : ApplicationException {
        public IMAPConnectionCancelledException() : base() {
        }

        public IMAPConnectionCancelledException(string errorMessage) : base(errorMessage) {
        }

        public IMAPConnectionCancelledException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        public IMAPConnectionCancelledException(string errorMessage, Exception exception)
            : base(errorMessage, exception) {
        }
    }

    /// <summary>
    /// Caught by IMAPException handlers. It offers no constructor taking an inner exception, so no
    /// cause can be attached.
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public class IMAPConnectionException : IMAPException {
        public IMAPConnectionException() : base() {
        }

        public IMAPConnectionException(string errorMessage) : base(errorMessage) {
        }

        public IMAPConnectionException(SerializationInfo info, StreamingContext context) : base(info,context) {
        }
    }

    /// <summary>
    /// Caught by IMAPException handlers.
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public class IMAPProxyException : IMAPException {
        public IMAPProxyException() : base() {
        }

        public IMAPProxyException(string errorMessage) : base(errorMessage) {
        }

        public IMAPProxyException(string errorMessage, Exception innerException)
            : base(errorMessage, innerException) {
        }

        public IMAPProxyException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }

    /// <summary>
    /// The server answered a command with an error.
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public class IMAPProtocolException : IMAPException {
        public IMAPProtocolException() : base() {
        }

        public IMAPProtocolException(string errorMessage) : base(errorMessage) {
        }

        public IMAPProtocolException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }

    /// <summary>
    /// The server refused the login.
    /// </summary>
    [Serializable]
    [CLSCompliant(true)]
    public class IMAPLoginException : IMAPException {
        public IMAPLoginException() : base() {
        }

        public IMAPLoginException(string errorMessage) : base(errorMessage) {
        }

        public IMAPLoginException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }
}
