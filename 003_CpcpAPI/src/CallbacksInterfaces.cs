/*
 * Defines two data holders exchanged with the Cpcp service: a save decision paired with an
 * absolute path, and a set of six application callbacks whose delegate types are declared on Cpcp.
 * The callbacks are public fields filled once by the constructor and can be replaced later by
 * plain assignment.
 */
namespace CpcpAPI {
     /**
      * Saved file info, directing cpcp service to save to user
      * specified location.
      */
     public class SaveFileInfo {
         public bool save;
         public string absolutePath;
     }

     /**
      * CPCP Application callback definitons
      */
     public class ApplicationCallbacks {
        // Device Metadata callback
        public Cpcp.RetrieveDeviceMetadata retrieveDeviceMetadataCallback;

        // Device Discovery event callback
        public Cpcp.FoundDevice foundDeviceCallback;

        // Data Transfer callbacks
        public Cpcp.ReceiveData receiveDataCallback;
        public Cpcp.ReceiveFile receiveFileCallback;
        public Cpcp.ReceiveFileStatus receiveFileStatusCallback;
        public Cpcp.SendFileAsyncStatus sendFileAsyncStatusCallback;

        /// <summary>
        /// Copies each delegate argument into the field of the same name without checking it, so a
        /// null callback is kept as null.
        /// </summary>
        public ApplicationCallbacks(Cpcp.RetrieveDeviceMetadata retrieveDeviceMetadataCallback,
                                        Cpcp.FoundDevice foundDeviceCallback,
                                        Cpcp.ReceiveData receiveDataCallback,
                                        Cpcp.ReceiveFile receiveFileCallback,
                                        Cpcp.ReceiveFileStatus receiveFileStatusCallback,
                                        Cpcp.SendFileAsyncStatus sendFileAsyncStatusCallback) {
            this.retrieveDeviceMetadataCallback = retrieveDeviceMetadataCallback;
            this.foundDeviceCallback = foundDeviceCallback;
            this.receiveDataCallback = receiveDataCallback;
            this.receiveFileCallback = receiveFileCallback;
            this.receiveFileStatusCallback = receiveFileStatusCallback;
            this.sendFileAsyncStatusCallback = sendFileAsyncStatusCallback;
        }
     }
}
