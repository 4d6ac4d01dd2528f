using System;
using System.Management;

namespace CpcpAPI {
    /**
     * Proxy object for application registration
     *  @param applicationName: (string) name of application to register
     *  @param applicationType: (string) type of application to register
     *  @param applicationHandle: unique identifier used by application to differentiate multiple application registrations.,
     *     *required* if registering for an application that supports more than on instance (multiple handles)
     */
    public class ApplicationDescription {
        /// <summary>
        /// The fields are public and mutable, so they can change after construction.
        /// </summary>
        public String applicationName;
        public String applicationType;

        /**
         * applicationHandle is used to distinguish between multiple applications that would by default be identified by
         * the same applicationName and applicationType.
         *
         * This is required if registering for an application that supports multiple handles (multiple instantiation).
         */
        public String applicationHandle;

        /// <summary>
        /// The handle is stored without any check, so nothing here enforces the rule that
        /// multi-instance applications must supply one.
        /// </summary>
        public ApplicationDescription(String name, String type, String handle) {
            applicationName = name;
            applicationType = type;
            applicationHandle = handle;
        }
        /// <summary>
        /// This leaves all three fields null, which matches the field defaults.
        /// </summary>
        public ApplicationDescription() {
            applicationName = null;
            applicationType = null;
            applicationHandle = null;
        }
    }
}
