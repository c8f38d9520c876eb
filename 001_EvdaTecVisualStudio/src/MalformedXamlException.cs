/*
 * Reports malformed XAML through the standard exception constructors. The protected constructor
 * lets serialization rebuild the exception, as [Serializable] needs.
 */
using System;
using System.Runtime.Serialization;

namespace EvdaTec.VisualStudio {
    [Serializable]
    internal class MalformedXamlException : Exception {
        public MalformedXamlException() {
        }

        public MalformedXamlException(string message) : base(message) {
        }

        public MalformedXamlException(string message, Exception innerException) : base(message, innerException) {
        }

        protected MalformedXamlException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }
}
