/*
 * Describes devices and their communication channels. CommChannel holds a transport kind with an
 * optional address and port and cannot be changed after construction. DeviceMetadata gathers
 * descriptive strings, a metadata version and a CommChannelInfo, which gives a channel kind plus
 * id, address and name properties. Apart from CommChannel, these classes expose public fields.
 */
using System;

namespace CpcpAPI {
    /**
     * Communication channel of a device
     */
     public class CommChannel {
         /// <summary>
         /// Type codes are plain ints, and the constructors accept any int without checking it
         /// against these values.
         /// </summary>
         public static int ANY = 0;
         public static int ETHERNET = 1;
         public static int WIFI = 2;
         
         private static int DEFAULT_PORT = 0;
        
         private int type;
         private string ipAddress;
         
         /// <summary>
         /// Constructors without a port argument leave port at DEFAULT_PORT, which is 0; ipAddress
         /// stays null when it is not given.
         /// </summary>
         private int port = DEFAULT_PORT;

         public CommChannel(int type) {
            this.type = type;
         }

         public CommChannel(int type, int port) {
            this.type = type;
            this.port = port;
         }

         public CommChannel(int type, string ipAddress) {
            this.type = type;
            this.ipAddress = ipAddress;
         }

         public CommChannel(int type, string ipAddress, int port) {
            this.type = type;
            this.ipAddress = ipAddress;
            this.port = port;
         }

         public int getType() {
            return type;
         }

         public string getIpAddress() {
            return ipAddress;
         }

         public int getPort() {
            return port;
         }
    }

     public class CommChannelProperties {
         public string id;
         public string addr;
         public string name;
     }

     public class CommChannelInfo {
         /// <summary>
         /// This set adds NONE = -1, and 0 means UNKNOWN here while 0 means ANY in CommChannel, so
         /// the two code sets differ at zero.
         /// </summary>
         public static int NONE = -1;
         public static int UNKNOWN = 0;
         public static int ETHERNET = 1;
         public static int WIFI = 2;

         public int type;
         public CommChannelProperties properties;
     }

     /**
      * Metadata describing device capabilities
      */
     public class DeviceMetadata {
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

        /**
        * var cpcpVersion: (string) -- version of CPCP implementation for
        * purpose of backwards compatibility.
        */
        public String cpcpVersion;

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

        public int metadataVersion;

        public CommChannelInfo commChannel;
     }
}
