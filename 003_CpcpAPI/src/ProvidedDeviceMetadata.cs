using System;

namespace CpcpAPI {
    /**
     * Metadata describing the device (that is providing (not receiving) the Cpcp services)
     */
     public class ProvidedDeviceMetadata {
        /**
         * var deviceName: (string) -- friendly device name
         */
        public String deviceName;

        /**
        * var deviceType: (string) -- type of device
        */
        public String deviceType;

        /**
        * var osName: (string) -- name of device operating system
        */
        public String osName;

        /**
        * var osVersion: (string) -- version of device operating system
        */
        public String osVersion;

        /// <summary>
        /// These fields carry no comments and repeat the later fields of DeviceMetadata, which also
        /// has cpcpVersion, metadataVersion and commChannel. All of them stay null until assigned.
        /// </summary>
        public String manufacturer;
        public String manufacturerUrl;
        public String modelName;
        public String modelNumber;
        public String modelUrl;
        public String presentationUrl;
        public String firmwareVersion;
        public String serialNumber;
        public String location;
        public String geoLocation;
    }
}
