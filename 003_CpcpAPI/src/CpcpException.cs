/*
 * Defines an exception for Cpcp failures that can carry a Cpcp.CpcpError code with detail text,
 * built either from an ExceptionArgs pair or from a plain message.
 */
using System;
using System.Runtime.Serialization;
using System.Diagnostics.Contracts;

namespace CpcpAPI {
     public class ExceptionArgs {
        public Cpcp.CpcpError errorType { get; set; }
        public string errorDetail { get; set; }

        public ExceptionArgs(Cpcp.CpcpError type, string detail) {
            errorType = type;
            errorDetail = detail;
        }

     }

     /**
      * CPCP Exception implementation
      */
     [Serializable]
     public class CpcpException : Exception {
        public Cpcp.CpcpError errorType;

        // serializable

        #region "Serializable Constructors"
        public CpcpException() { }
        public CpcpException(string message)
            : base(message) { this.message = message; }
        public CpcpException(string message, Exception inner)
            : base(message, inner) { this.message = message; }

        protected CpcpException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        #endregion


        /// <summary>
        /// Stores the error type name, " -- ", then the detail; base Exception gets no message
        /// here, so only the Message override shows this text.
        /// </summary>
        public CpcpException(ExceptionArgs excArgs) {
            message = excArgs.errorType.ToString() + " -- " + excArgs.errorDetail;
            errorType = excArgs.errorType;
        }

        private string message;
        /// <summary>
        /// After the parameterless or serialization constructor the stored text is null, so only
        /// the "CpcpException: " prefix is returned.
        /// </summary>
        public override string Message {
            get {
                return String.Format("CpcpException: {0}", message);
            }
        }

     }
}
