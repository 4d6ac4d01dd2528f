/*
 * Plain record naming a device by type and handle, with its metadata version.
 */
using System;

namespace CpcpAPI {
     /**
      * public class DeviceEntity implementation
      */
     public class DeviceEntity {
         public String deviceType;
         public String deviceHandle;
         public int metadataVersion;
         
     }
}
