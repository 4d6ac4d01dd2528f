/*
 * Wraps a native CPCP library so managed code can register this machine first as a device and then
 * as an application, and afterwards discover devices, read their metadata and application lists,
 * exchange data blocks and send files. Public methods check their arguments and copy strings into
 * UTF-8 native memory. They then call the Cdecl entry points, turn the returned native structures
 * into managed objects, and raise a CpcpException for any code other than success. In the other
 * direction, the library calls the private *CInterface methods through delegates held in fields;
 * these convert the arguments and forward them to the application's callbacks. The constructor
 * must finish first: it sets the discovery port, the metadata version and the current comm channel
 * that later calls read, and it holds a named semaphore until Dispose releases it.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace CpcpAPI
{
    /// <summary>
    /// Dispose deinitializes the device registration and releases the named semaphore. If Dispose
    /// was never called, the finalizer runs the same path with disposing set to false.
    /// </summary>
    public class Cpcp : IDisposable
    {
        #region enums

        /// <summary>
        /// The native entry points return these values directly, so each member's position fixes
        /// its numeric code, starting at 0. Inserting or reordering members would shift every code
        /// after the change.
        /// </summary>
        public enum CpcpError
        {
            CPCP_SUCCESS,                               // 0 = Success
            CPCP_FAILURE,                               // 1 = General failure
            CPCP_NOT_INITIALIZED,                       // 2 = CPCP is not initialized
            CPCP_ALREADY_INITIALIZED,                   // 3 = CPCP is already initialized
            CPCP_REMOTE_DEVICE_NOT_FOUND,               // 4 = Remote device not found
            CPCP_REMOTE_APPLICATION_NOT_FOUND,          // 5 = Remote application not found
            CPCP_NOT_SUPPORTED,                         // 6 = Reqeust not supported
            CPCP_BAD_FILE,                              // 7 = Bad file
            CPCP_BAD_HANDLE,                            // 8 = Bad device or application handle
            CPCP_BAD_PARAMETER,                         // 9 = Bad parameter
            CPCP_NO_RESOURCES,                          // 10 = No resources
            CPCP_SOAP_ERROR,                            // 11 = SOAP failure
            CPCP_BAD_COMM_CHANNEL,                      // 12 = One or more of the comm channels are not valid
            CPCP_FIND_DEVICE_NOT_MATCHED,               // 13 = FindDeviceByUrl found a device at the specified address, but the device does not match the specified device type
            CPCP_FILE_REJECTED,                         // 14 = The receiving party rejected receipt of the file.
            CPCP_FILE_CANCELLED,                        // 15 = I/O operation has ceased without completion due to a call of CancelSendFile API function by sender
            CPCP_SEND_FILE_NOT_SUPPORTED_BY_DESTINATION,// 16 = An error occurred while attempting to send a file
            CPCP_SEND_DATA_NOT_SUPPORTED_BY_DESTINATION,// 17 = An error occurred while attempting to send data
            CPCP_INTERNAL_EXCEPTION                     // 18 = internal exception
        }

        /// <summary>
        /// This is marshalled as the int type field of Cpcp_CommChannel_t. GetDeviceMetadata maps
        /// each of these four values to a CommChannelInfo constant, and
        /// RetrieveDeviceMetadataCInterface only ever writes ETHERNET or WIFI.
        /// </summary>
        public enum Cpcp_ChannelType_e
        {
            NONE = -1,          // Only used by WiFi-anything. Defined for convenience in API.
            UNKNOWN = 0,        // Not to be used
            ETHERNET = 1,
            WIFI = 2
        }


        #endregion enums



        #region structs


        /// <summary>
        /// This is a class rather than a struct, so it needs explicit Sequential layout before
        /// Marshal.PtrToStructure can fill an existing instance in GetApplicationList. Its field
        /// order and size must match one native list entry, because the loop steps through the list
        /// by Marshal.SizeOf of this type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected class Cpcp_Application_Description_t
        {
            public IntPtr name;
            public IntPtr type;
            /// <summary>
            /// The marshaller turns this field into a string straight from the native pointer,
            /// whereas name and type are kept as raw pointers and decoded as UTF-8 through
            /// CopyToManaged.
            /// </summary>
            public string handle;
        }


        /// <summary>
        /// The type field decides which member of properties carries the address: enet for ETHERNET
        /// and UNKNOWN, wifi for WIFI, and neither for NONE.
        /// </summary>
        public struct Cpcp_CommChannel_t
        {
            public Cpcp_ChannelType_e type;
            public Cpcp_ChannelProperties_t properties;
        }


        /// <summary>
        /// Both members sit one after the other in the native layout rather than overlapping, so
        /// whichever one is not in use still takes space and is left as zero pointers.
        /// </summary>
        public struct Cpcp_ChannelProperties_t
        {
            public Cpcp_EnetProperties_t enet;
            public Cpcp_WifiProperties_t wifi;
        }


        /// <summary>
        /// Mirrors the native device metadata record. GetDeviceMetadata reads it with
        /// PtrToStructure, and RetrieveDeviceMetadataCInterface passes it by value to
        /// CamAllocAndCopyDeviceMetadataFieldsCs. Each IntPtr is either zero or a null-terminated
        /// UTF-8 string, and the nested structs are embedded inline.
        /// </summary>
        private struct Cpcp_DeviceMetadata_t
        {
            public IntPtr deviceName;
            public IntPtr deviceType;
            public IntPtr osName;
            public IntPtr osVersion;
            public IntPtr cpcpVersion;
            public Cpcp_DeviceModel_t deviceModel;
            public IntPtr firmwareVersion;
            public IntPtr serialNumber;
            public IntPtr location;
            public IntPtr geoLocation;
            public int metadataVersion;
            public Cpcp_CommChannel_t commChannel;
        }


        public struct Cpcp_DeviceModel_t
        {
            public IntPtr manufacturer;
            public IntPtr manufacturerUrl;
            public IntPtr modelName;
            public IntPtr modelNumber;
            public IntPtr modelUrl;
            public IntPtr presentationUrl;
        }


        public struct Cpcp_EnetProperties_t
        {
            public IntPtr addr;
            public IntPtr fqdn;
        }


        /// <summary>
        /// Read back from the pointer that CamCancelSendFileCs or CamGetFileStatusCs fills in, then
        /// copied field by field into a managed FileStatusInfo.
        /// </summary>
        private struct Cpcp_FileStatusInfo_t
        {
            public IntPtr filename;
            public uint filesize;
            public uint identifier;
            public uint kBytesTransferred;
            public FileStatus status;
        }


        /// <summary>
        /// Passed by value to CamInitializeCs. Each callback field is marshalled as a function
        /// pointer, and a null delegate reaches the library as a null pointer. RegisterDevice fills
        /// only retrieveDeviceMetadataCB and the address. The constructor's second call fills the
        /// name, the type and the five application callbacks instead.
        /// </summary>
        protected struct Cpcp_Init_t
        {
            public IntPtr applicationName;
            public IntPtr applicationType;
            public string ipAddress;
            public int port;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public RetrieveDeviceMetadata_f retrieveDeviceMetadataCB;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public FoundDevice_f foundDeviceCB;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ReceiveDataCInterface_f receiveDataCB;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ReceiveFile_f receiveFileCB;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ReceiveFileStatus_f receiveFileStatusCB;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public SendFileAsyncStatus_f sendFileAsyncStatusCB;
        }


        /// <summary>
        /// Built in ReceiveFileCInterface: save holds 1 or 0 from SaveFileInfo.save, and
        /// absolutePath points to a UTF-8 copy of the chosen path. That copy is freed once the
        /// library has copied the fields.
        /// </summary>
        private struct Cpcp_SaveFileInfo_t
        {
            public int save;
            public IntPtr absolutePath;
        }


        public struct Cpcp_WifiProperties_t
        {
            public IntPtr ssid;
            public IntPtr addr;
            public IntPtr fqdn;
        }


        protected struct DeviceProperties_t
        {
            public DisplayProperties_t displayProperties;
             
        }


        protected struct DisplayProperties_t
        {
            public int id;
            public IntPtr displayType;
            public DisplayResolution_t hardwareResolution;
            public DisplayResolution_t currentResolution;
        
        }



        protected struct DisplayResolution_t
        {
            public int horizonal;
            public int vertical;
            public int bitDepth;
        }
        #endregion structs


        #region Delegates

        protected delegate void Cpcp_AnnouncementCallback_f(
            string deviceType,
            string deviceHandle,
            bool isHello,
            uint identifier
        );


        /// <summary>
        /// Layout of the device entity that CamFindDeviceByUrlCs returns. deviceHandle is
        /// marshalled directly as a string, while deviceType goes through CopyToManaged.
        /// </summary>
        private struct Cpcp_DeviceEntityInterface_t
        {
            public IntPtr deviceType;
            public string deviceHandle;
            public int metadataVersion;
        }


        /// <summary>
        /// Native-facing form of the found-device callback. FoundDeviceCInterface converts
        /// deviceType from UTF-8 and reports failure as CPCP_FAILURE instead of throwing.
        /// </summary>
        protected delegate Cpcp.CpcpError FoundDevice_f(
           IntPtr deviceType,
           int metadataVersion,
           string deviceHandle,
           uint identifier
        );


        protected delegate void Cpcp_AppMetadataCallback_f(
            string senderHandle,
            out string metadata,
            out int metadataVersion
        );


        protected delegate void Cpcp_FindApplicationCallback_f(
            string deviceType,
            string applicationType,
            int metadataVersion,
            string applicationHandle,
            uint identifier
        );


        /// <summary>
        /// deviceMetadata is the library's own record. The callback does not fill it directly; it
        /// asks the library to copy the fields in through CamAllocAndCopyDeviceMetadataFieldsCs.
        /// </summary>
        protected delegate Cpcp.CpcpError RetrieveDeviceMetadata_f(
            IntPtr deviceMetadata
        );


        /// <summary>
        /// responseBuffer receives a pointer that the library allocates through
        /// CamAllocAndCopyBufferCs. responseBufferLength is a pointer to an int that the callback
        /// writes with Marshal.WriteInt32.
        /// </summary>
        protected delegate Cpcp.CpcpError ReceiveDataCInterface_f(
          IntPtr metadata,
          [MarshalAs(UnmanagedType.SysInt)]IntPtr receiveBuffer,
          int receiveBufferLength,
          string senderHandle,
          [MarshalAs(UnmanagedType.SysInt)] ref IntPtr responseBuffer,
          [MarshalAs(UnmanagedType.SysInt)]IntPtr responseBufferLength
        );

        /// <summary>
        /// Same shape as SendFileAsyncStatus_f. The filename arrives as a UTF-8 pointer and becomes
        /// part of a managed FileDescription.
        /// </summary>
        protected delegate void ReceiveFileStatus_f(
            IntPtr filename,
            uint filesize,
            uint identifier,
            uint kBytesTransferred,
            FileStatus status
        );

        /// <summary>
        /// saveFileInfo points to a native save-info record that the callback fills only through
        /// CamAllocAndCopySaveFileInfoFieldsCs, after the application has chosen where to save the
        /// file.
        /// </summary>
        protected delegate Cpcp.CpcpError ReceiveFile_f(
            string senderHandle,
            IntPtr metadata,
            uint identifier,
            IntPtr receiveFilename,
            uint filesize,
            IntPtr saveFileInfo
        );


        /// <summary>
        /// Application-facing found-device callback. identifier matches the value that
        /// FindDeviceAsync returned for the search that found the device.
        /// </summary>
        public delegate void FoundDevice(
            string deviceType,
            int metadataVersion,
            string deviceHandle,
            uint identifier
        );


        protected delegate void Cpcp_StatusCallback_f(
            string senderHandle,
            out string status,
            out string primaryReason,
            out string stateReason
        );


        protected delegate void SendFileAsyncStatus_f(
            IntPtr filename,
            uint filesize,
            uint identifier,
            uint kBytesTransferred,
            FileStatus status
        );

        /// <summary>
        /// The application may return null or leave fields null or empty. Each such field then
        /// takes the value read from the operating system.
        /// </summary>
        public delegate ProvidedDeviceMetadata RetrieveDeviceMetadata();

        /// <summary>
        /// receiveBuffer is null when the sender sent zero bytes. A returned array becomes the
        /// response sent back, and null means no response block.
        /// </summary>
        public delegate byte[] ReceiveData(
          string senderHandle,
          string metadata,
          byte[] receiveBuffer 
        );


        /// <summary>
        /// The returned absolutePath is checked before it is handed to the library. A read-only
        /// existing file, or a path that cannot be opened for appending, rejects the transfer with
        /// CPCP_BAD_FILE.
        /// </summary>
        public delegate SaveFileInfo ReceiveFile(
            string senderHandle,
            string metadata, 
            FileDescription receiveFileInfo 
        );

        public delegate void ReceiveFileStatus(FileStatusInfo info);

        public delegate void SendFileAsyncStatus(FileStatusInfo info);

        #endregion Delegates

        #region objects

        /// <summary>
        /// The application's callbacks, copied from ApplicationCallbacks in the constructor and
        /// read by the matching *CInterface method each time the library calls back.
        /// </summary>
        private RetrieveDeviceMetadata m_RetrieveDeviceMetadata;
        private ReceiveData m_ReceiveData;
        private ReceiveFile m_ReceiveFile;
        private FoundDevice m_FoundDevice;
        private ReceiveFileStatus m_ReceiveFileStatus;
        private SendFileAsyncStatus m_SendFileAsyncStatus;

        /// <summary>
        /// Native-facing delegates handed to CamInitializeCs. Keeping them in fields keeps them
        /// reachable for the life of this object; a delegate collected by the GC while the library
        /// still holds its function pointer would leave the library calling freed code. Each is
        /// null when the application gave no matching callback.
        /// </summary>
        private RetrieveDeviceMetadata_f m_RetrieveDeviceMetadataCInterface;
        private FoundDevice_f m_FoundDeviceCInterface;
        private ReceiveDataCInterface_f m_ReceiveDataCInterface;
        private ReceiveFile_f m_ReceiveFileCInterface;
        private ReceiveFileStatus_f m_ReceiveFileStatusCInterface;
        private SendFileAsyncStatus_f m_SendFileAsyncStatusCInterface;
        

        /// <summary>
        /// Handle returned by the device registration in RegisterDevice. Dispose passes it to
        /// CamDeinitialize, and GetDeviceHandle returns it.
        /// </summary>
        private string m_deviceHandle;
        /// <summary>
        /// Application handle passed as the first argument of every public API call. It stays null
        /// if the application registration fails.
        /// </summary>
        private string m_Handle;  // Becomes assigned in ctor
        /// <summary>
        /// Set only after a CamInitializeCs call succeeds. Dispose deinitializes and releases the
        /// semaphore only while this is true, so a failed constructor leaves nothing to release
        /// there.
        /// </summary>
        private bool m_Initialized;
        private bool m_disposed;
        /// <summary>
        /// Set by GetIpAddress during registration to the interface that was actually chosen.
        /// RetrieveDeviceMetadataCInterface reports its type and address and fails if it is still
        /// null.
        /// </summary>
        private CommChannel m_currentCommChannel;

        #endregion objects

        #region API 

        /// <summary>
        /// Used for both device and application registration. returnedHandle receives an ANSI handle
        /// string read with PtrToStringAnsi.
        /// </summary>
        [DllImport("CpcpLib.dll",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamInitializeCs(Cpcp_Init_t initParams, string handle, ref IntPtr returnedHandle);


        /// <summary>
        /// Called only from Dispose, with the device handle.
        /// </summary>
        [DllImport("CpcpLib.dll",
            CallingConvention = CallingConvention.Cdecl)]
        private static extern void CamDeinitialize(string handle);

        /// <summary>
        /// The identifier written through the out parameter is returned to the caller and later
        /// arrives in the found-device callback. Application type and destination URL are always
        /// passed as zero here.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamFindDevice(string handle, IntPtr deviceType, IntPtr applicationType, IntPtr destinationURL, int timeout, out ulong identifier);

        /// <summary>
        /// On success, deviceEntity points to a library-allocated record that must be released with
        /// CamFreeDeviceEntityCs once it has been read.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamFindDeviceByUrlCs(string handle, string destinationURL, IntPtr deviceType, [MarshalAs(UnmanagedType.SysInt)] ref IntPtr deviceEntity);

        /// <summary>
        /// Each constant is written into a pointer-sized slot. RegisterDevice converts the
        /// discovery port slot to its decimal text and the version slot to an int.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CamGetCpcpConstantsCs(ref IntPtr discoveryPort, ref IntPtr deviceMetadataVersion);

        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CamFreeDeviceEntityCs([MarshalAs(UnmanagedType.SysInt)] ref IntPtr deviceEntity);

        /// <summary>
        /// On success, deviceMetadata points to a library-owned record that is released with
        /// CamFreeDeviceMetadataCs after its strings have been copied.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamGetDeviceMetadataCs(string handle, string destinationHandle, [MarshalAs(UnmanagedType.SysInt)] ref IntPtr deviceMetadata);

        /// <summary>
        /// The library copies the fields of src into dest. The callback then frees every input
        /// string it allocated, right after this call returns.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamAllocAndCopyDeviceMetadataFieldsCs([MarshalAs(UnmanagedType.SysInt)] IntPtr dest, Cpcp_DeviceMetadata_t src);

        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CamFreeDeviceMetadataCs([MarshalAs(UnmanagedType.SysInt)] ref IntPtr deviceMetadata);

        /// <summary>
        /// responseBuffer and responseBufferLength are written by the library. A non-empty response
        /// must later be freed with CamFreeSendDataCs.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamSendDataCs(
          string handle,
          string destinationHandle,
          IntPtr metadata,
          [MarshalAs(UnmanagedType.SysInt)] IntPtr sendBuffer,
          int sendBufferLength,
          [MarshalAs(UnmanagedType.SysInt)] ref IntPtr responseBuffer,
          ref int responseBufferLength
        );

        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CamFreeSendDataCs(IntPtr responseBuffer);


        /// <summary>
        /// Allocates library memory at dest and copies size bytes from src into it. The
        /// receive-data callback uses this so the response buffer is owned by the library.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamAllocAndCopyBufferCs(ref IntPtr dest, IntPtr src, int size);

        /// <summary>
        /// The application list comes back as applicationListSize consecutive entries. It is freed
        /// with CamFreeApplicationListCs, using the same pointer and count.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamGetApplicationListCs(string handle, string destinationHandle, string applicationType, [MarshalAs(UnmanagedType.SysInt)] ref IntPtr applicationList, ref int applicationListSize);

        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CamFreeApplicationListCs([MarshalAs(UnmanagedType.SysInt)] IntPtr applicationList, int applicationListSize);

        /// <summary>
        /// blocking is 1 for SendFile and 0 for SendFileAsync. filesize is the file length in whole
        /// kilobytes, and identifier receives the transfer id.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamSendFile(string handle, string destinationHandle, IntPtr metadata, IntPtr filename, uint filesize, int blocking, ref uint identifier);


        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamCancelSendFileCs(string handle, uint identifier, ref IntPtr statusInfo);

        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamGetFileStatusCs(string handle, uint identifier, [MarshalAs(UnmanagedType.SysInt)] ref IntPtr statusInfo);


        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamAllocAndCopySaveFileInfoFieldsCs(IntPtr dest, Cpcp_SaveFileInfo_t src);

        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CpcpError CamEnableDebugLog(int yesNo);

        /// <summary>
        /// Returns the byte length of a native string. CopyToManaged uses it to know how many bytes
        /// to copy before decoding them as UTF-8.
        /// </summary>
        [DllImport("CpcpLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CamGetStringLength(IntPtr pString);


        #endregion API

        #region private methods

        // Initialization for a device (no application registration)
        private static string CPCP_SEMAPHORE_NAME = "CPCP_SEMAPHORE";
        /// <summary>
        /// Held from registration until Dispose so that only one registered instance uses the
        /// semaphore name at a time. It is created with an initial count of 0 and a maximum of 1.
        /// </summary>
        System.Threading.Semaphore mGlobalSemaphore;
        /// <summary>
        /// Decimal text of the discovery port read from CamGetCpcpConstantsCs. FindDeviceByUrl
        /// appends it when the caller's address gives no port.
        /// </summary>
        string m_DiscoveryPort;
        /// <summary>
        /// Copied into the metadataVersion of every metadata record that
        /// RetrieveDeviceMetadataCInterface builds.
        /// </summary>
        int m_DeviceMetadataVersion;
        
        /// <summary>
        /// Registers this machine as a device. It first claims the named semaphore, then reads the
        /// library constants, wires only the metadata callback, resolves the local address through
        /// GetIpAddress, and calls CamInitializeCs. deviceHandle goes in as the requested handle
        /// and comes back as the handle the library assigned. Any failure after the semaphore is
        /// claimed releases it before rethrowing.
        /// </summary>
        private void RegisterDevice(RetrieveDeviceMetadata retrieveDeviceMetadataCallback, CommChannel preferredCommChannel, ref string deviceHandle)
        {
            bool createdNew;
            bool success = true;

            try
            {
                // When this call creates the semaphore, its count of 0 means this instance holds
                // it. When the semaphore already exists, the instance must take its single count.
                mGlobalSemaphore = new System.Threading.Semaphore(0, 1, CPCP_SEMAPHORE_NAME, out createdNew);
                if (!createdNew)
                {
                    // Waits zero milliseconds. This succeeds only if an earlier holder has
                    // released the count, for example through Dispose or a failed registration;
                    // otherwise another instance is still registered.
                    success = mGlobalSemaphore.WaitOne(0);
                }
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException )
            {
                CpcpAPI.ExceptionArgs ea = new CpcpAPI.ExceptionArgs(CpcpAPI.Cpcp.CpcpError.CPCP_ALREADY_INITIALIZED, "Another instance of CPCP is already running");
                throw new CpcpAPI.CpcpException(ea);
            }
            catch 
            {
                CpcpAPI.ExceptionArgs ea = new CpcpAPI.ExceptionArgs(CpcpAPI.Cpcp.CpcpError.CPCP_INTERNAL_EXCEPTION, "Internal synchronization problem");
                throw new CpcpAPI.CpcpException(ea);
            }

            if (!success)
            {
                CpcpAPI.ExceptionArgs ea = new CpcpAPI.ExceptionArgs(CpcpAPI.Cpcp.CpcpError.CPCP_ALREADY_INITIALIZED, "Another instance of CPCP is already running");
                throw new CpcpAPI.CpcpException(ea);
            }

            try
            {
                Cpcp_Init_t initParams;
                IntPtr discoveryPort = new IntPtr();
                IntPtr deviceMetadataVersion = new IntPtr();
                // Must run before GetIpAddress and CamInitializeCs, because m_DiscoveryPort and
                // m_DeviceMetadataVersion are needed by FindDeviceByUrl and by the metadata
                // callback.
                CamGetCpcpConstantsCs(ref discoveryPort, ref deviceMetadataVersion);
                m_DeviceMetadataVersion = (int)deviceMetadataVersion;
                m_DiscoveryPort = discoveryPort.ToString();

                m_RetrieveDeviceMetadata = retrieveDeviceMetadataCallback;

                m_RetrieveDeviceMetadataCInterface = new RetrieveDeviceMetadata_f(RetrieveDeviceMetadataCInterface);
                initParams.retrieveDeviceMetadataCB = m_RetrieveDeviceMetadataCInterface;
                initParams.foundDeviceCB = null;
                initParams.receiveDataCB = null;
                initParams.receiveFileCB = null;
                initParams.receiveFileStatusCB = null;
                initParams.sendFileAsyncStatusCB = null;
                initParams.applicationName = initParams.applicationType = IntPtr.Zero;
                // GetIpAddress throws CpcpException when no interface fits. It also sets
                // m_currentCommChannel, which the metadata callback that is registered here
                // depends on.
                initParams.ipAddress = GetIpAddress(preferredCommChannel);
                initParams.port = preferredCommChannel.getPort();


                IntPtr dh = new IntPtr();
                CpcpError cpcpError = CamInitializeCs(initParams, deviceHandle, ref dh);
                if (cpcpError == CpcpError.CPCP_SUCCESS)
                {
                    // The handle is copied out as an ANSI string, and the same value is written to
                    // both the field and the caller's ref variable.
                    m_deviceHandle = deviceHandle = Marshal.PtrToStringAnsi(dh);
                    m_Initialized = true;
                    // Keeps the semaphore object reachable at this point, in addition to the
                    // reference held by the field.
                    GC.KeepAlive(mGlobalSemaphore);
                }
                else
                {
                    CpcpAPI.ExceptionArgs ea = new CpcpAPI.ExceptionArgs(cpcpError, "Initialization failed");
                    throw new CpcpAPI.CpcpException(ea);
                }
            }
            catch (Exception e)
            {
                // Returns the count taken or created above, so a later registration attempt can
                // succeed after this one fails.
                mGlobalSemaphore.Release();
                throw e;
            }
        }


        #endregion private methods

        #region public methods

        // Initialization for a device with app registration
        public Cpcp(string applicationName,
                    string applicationType,
                    CommChannel preferredCommChannel,
                    ApplicationCallbacks callbacks,
                    ref string applicationHandle
                    )
        {
            // Each failing check overwrites error, so when several checks fail, the message of the
            // last one is the one reported.
            string error = null;

            //*** Validate input parameters ***
            if (applicationName == null)
            {
                error = "applicationName is null";
            }
            if (!IsValidString(applicationName))
            {
                error = "invalid character(s) in application name";
            }
            if (applicationType == null)
            {
                error = "applicationType is null";
            }
            if (!IsValidString(applicationType))
            {
                error = "invalid character(s) in application type";
            }
            // A null applicationHandle skips the format check and lets the library assign handles.
            // A non-null one must match IsGuid, for example 32 hex digits or the 8-4-4-4-12 form
            // with optional braces.
            if (applicationHandle != null)
            {
                if (!IsGuid(applicationHandle))
                {
                    error = "applicationHandle format is invalid";
                }
            }
            if (error != null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, error);
                throw new CpcpException(ea);
            }       



            //*** Validation succeeded . Do the actual work ***
            m_RetrieveDeviceMetadata = callbacks.retrieveDeviceMetadataCallback;
            m_FoundDevice = callbacks.foundDeviceCallback;
            m_ReceiveData = callbacks.receiveDataCallback;
            m_ReceiveFile = callbacks.receiveFileCallback;
            m_ReceiveFileStatus = callbacks.receiveFileStatusCallback;
            m_SendFileAsyncStatus = callbacks.sendFileAsyncStatusCallback;


            // Register the device first
            RegisterDevice(m_RetrieveDeviceMetadata, preferredCommChannel, ref applicationHandle);


            Cpcp_Init_t initParams;

            // ip address is given in RegisterDevice()
            initParams.ipAddress = null;
            // The address is left null because RegisterDevice already bound the device to the
            // chosen interface. Only the port from the preferred channel is passed again.
            initParams.port = preferredCommChannel.getPort();

            initParams.applicationName = CopyToNative(applicationName);
            initParams.applicationType = CopyToNative(applicationType);

            //Set device-related callbacks to null
            initParams.retrieveDeviceMetadataCB = null;
            // A C interface delegate is created only for callbacks the application supplied.
            // Otherwise a null function pointer tells the library that no handler exists.
            m_FoundDeviceCInterface = callbacks.foundDeviceCallback != null ? new FoundDevice_f(FoundDeviceCInterface) : null;
            initParams.foundDeviceCB = m_FoundDeviceCInterface;
            
            m_ReceiveDataCInterface = callbacks.receiveDataCallback != null ? new ReceiveDataCInterface_f(ReceiveDataCInterface) : null;
            initParams.receiveDataCB = m_ReceiveDataCInterface;
            m_ReceiveFileCInterface = callbacks.receiveFileCallback != null ? new ReceiveFile_f(ReceiveFileCInterface) : null;
            initParams.receiveFileCB = m_ReceiveFileCInterface;
            m_ReceiveFileStatusCInterface = callbacks.receiveFileStatusCallback != null ? new ReceiveFileStatus_f(ReceiveFileStatusCInterface) : null;
            initParams.receiveFileStatusCB = m_ReceiveFileStatusCInterface;
            m_SendFileAsyncStatusCInterface = callbacks.sendFileAsyncStatusCallback != null ? new SendFileAsyncStatus_f(SendFileAsyncStatusCInterface) : null;
            initParams.sendFileAsyncStatusCB = m_SendFileAsyncStatusCInterface;

            IntPtr hApp = new IntPtr();

            CpcpError cpcpError = CamInitializeCs(initParams, applicationHandle, ref hApp);

            // The native name and type copies are freed whether or not initialization succeeded,
            // because they are no longer referenced once CamInitializeCs returns.
            FreeNativeMemory(initParams.applicationName);
            FreeNativeMemory(initParams.applicationType);

            if (cpcpError == CpcpError.CPCP_SUCCESS)
            {
                // On success the caller's ref variable is replaced by the application handle, and
                // m_Handle is set so that later API calls use it.
                m_Handle = applicationHandle = Marshal.PtrToStringAnsi(hApp);
                m_Initialized = true;
            }
            else
            {
                // At this point the device registration has succeeded and still holds the
                // semaphore. Dispose releases it, because m_Initialized was set by RegisterDevice.
                CpcpAPI.ExceptionArgs ea = new CpcpAPI.ExceptionArgs(cpcpError, "Initialization failed");
                throw new CpcpAPI.CpcpException(ea);
            }
        }


        ~Cpcp()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        //Dispose method for freeing unmanaged objects.
        //The application code (i.e. sample application) is not intended to
        //call this Dispose method directly.  This method will
        //automatically get called by the Garbage Collection mechanism when
        //it is time for this object to be freed up, or when the object is
        //explicitly Disposed by calling Dispose().

        protected virtual void Dispose(bool disposing)
        {
            // m_disposed makes repeated Dispose calls, and a finalizer run after Dispose, do
            // nothing.
            if (!m_disposed)
            {
                // Deinitializes only through the device handle, then releases the semaphore so
                // another instance can register. Both handles read as null afterwards.
                if (m_Initialized)
                {
                    m_Handle = null;
                    CamDeinitialize(m_deviceHandle);
                    m_deviceHandle = null;
                    m_Initialized = false;
                    mGlobalSemaphore.Release();
                }
                m_disposed = true;
            }
        }

        /// <summary>Find device asynchronously</summary>
        /// <remarks>
        /// Initiate finding a CPCP device. The result of this operation is returned
        /// via FoundDeviceCallbackFunction.This method blocks until the search has
        /// been for a timeout. Depending on the device that hosts the CPCP device,
        /// the timeout can be between 1 and 120 seconds.
        /// </remarks>
        /// <param name="deviceType"> searches for devices of this type. deviceType can be null,
        /// in which case it will return all CPCP devices on the local subnet
        /// </param>
        /// <param name="timeout"> The timeout value (in seconds) for this method. After the specified
        /// amount of time has passed, the FoundDeviceCallbackFunction will be called
        /// with the timeout expired value.NOTE: timeout value should be 1(minimum)and 120 (max). On Windows CE 4.2
        /// devices the timeout value should be greater than eight.</param>
        /// <returns>NOTE: the return value will be "identifier" in the subsequent callback to FoundDevice</returns>
        public ulong FindDeviceAsync(string deviceType, int timeout)
        {
            ulong result = 0;
            CpcpError cpcpError;

            // Validate parameters
            string error = null;
            if (!IsValidString(deviceType))
            {
                error += "invalid device type";
            }
            if (error != null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, error);
                throw new CpcpException(ea);
            }

            // Do the actual work
            IntPtr strDeviceType = CopyToNative(deviceType);
            // The native copy of deviceType is freed as soon as CamFindDevice returns, whether or
            // not the call succeeded.
            cpcpError = CamFindDevice(m_Handle, strDeviceType, IntPtr.Zero, IntPtr.Zero, timeout, out result);
            FreeNativeMemory(strDeviceType);

            if (cpcpError != CpcpError.CPCP_SUCCESS)
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError, "FindDeviceAsync failed");
                throw new CpcpException(ea);
            }
            return result;
        }


        /// <summary>
        /// Find a device located at a specified IP address.
        /// Called on the local device and waits for the remote device to respond for a short time period.
        /// This function allows non-discovery based C@ to be used for CP
        /// This API assumes that either the destination is the discovery port or TCP port.
        /// The discovered device must be the same as the specified device type otherwise
        /// status CPCP_FIND_DEVICE_NOT_MATCHED will be returned.
        /// </summary>
        /// <param name="deviceType">Specifies a type of device.</param>
        /// <returns>Device Entity</returns>
        /// <remarks>
        /// We assume that the caller has done the appropriate error checking on IP address and deviceType
        /// This URL can use IPv4 or IPv6 addresses in "[]" or hostnames and can include
        /// an optional port number.  This API assumes that the URL ends with the
        /// discovery port used by the protocol version of CPCP that is executing on
        /// the users machine.  This API also assumes the IPv4 and IPv6 addresses are
        /// compatible addresses which may or may not be true in .Net under Windows and
        /// Linux.
        /// e.g. http://[::1]/, http://[::1]:3702/, http://localhost:3702/
        /// </remarks>
        public DeviceEntity FindDeviceByUrl(string destinationAddress, string deviceType)
        {
            // Validate parameters
            CpcpError cpcpError;
            // Filled by CamFindDeviceByUrlCs only on success and freed with CamFreeDeviceEntityCs
            // after its fields have been copied.
            IntPtr deviceEntity = new IntPtr();
            DeviceEntity entity = new DeviceEntity();
            string error = null;
            Cpcp_DeviceEntityInterface_t deviceEntityInterface = new Cpcp_DeviceEntityInterface_t();
            string newUrl = "http://";


            
            Uri uri;
            string destinationAddressWithScheme = destinationAddress;

            if (destinationAddress == null)
            {
                error = "destination address is null";
            }
            if (!IsValidString(deviceType))
            {
                error = "device type is invalid";
            }
            if (error != null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, error);
                throw new CpcpException(ea);
            }

            //Parse input strings. Determing if destinationAddress is a valid URL, and 
            //contains either the discovery port or the tcp port.
            if (destinationAddress.Contains("://"))
            {
                // verify this is http scheme 
                if (!destinationAddress.ToLower().Trim().StartsWith("http://"))
                {
                    ExceptionArgs ea1 = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, "Bad destination address, only \"http://\" scheme is supported");
                    throw new CpcpException(ea1);
                }
                
            }
            else
            {
                destinationAddressWithScheme = "http://" + destinationAddressWithScheme;
            }

           
            try
            {
               uri = new Uri(destinationAddressWithScheme);
                
            }
            catch
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, "Bad destination address: " + destinationAddress);
                throw new CpcpException(ea);
            }

            newUrl += uri.Host;

            if (destinationAddress.Contains(uri.Host + ":" + uri.Port))
            {
                // contains TCP port ?
                newUrl = newUrl + ":" + uri.Port;
            }
            else
            {
                // No port ?
                // Go to discovery port
                newUrl = newUrl + ":" + m_DiscoveryPort;
            }
           
            // Do the actual work

            IntPtr strDeviceType = CopyToNative(deviceType);
            

            cpcpError = CamFindDeviceByUrlCs(m_Handle, newUrl, strDeviceType, ref deviceEntity);

            // A device that answers but has a different type returns null rather than throwing, so
            // callers must check for null.
            if (cpcpError == CpcpError.CPCP_FIND_DEVICE_NOT_MATCHED)
            {
                FreeNativeMemory(strDeviceType);
                return null;
            }

            FreeNativeMemory(strDeviceType);

            if (cpcpError != CpcpError.CPCP_SUCCESS)
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError, "FindDeviceByUrl failed");
                throw new CpcpException(ea);
            }

            // The entity is copied into managed fields before CamFreeDeviceEntityCs releases the
            // native record.
            deviceEntityInterface = (Cpcp_DeviceEntityInterface_t)Marshal.PtrToStructure(deviceEntity, typeof(Cpcp_DeviceEntityInterface_t));
            entity.deviceType = CopyToManaged(deviceEntityInterface.deviceType);
            entity.deviceHandle = deviceEntityInterface.deviceHandle;
            entity.metadataVersion = deviceEntityInterface.metadataVersion;
            CamFreeDeviceEntityCs(ref deviceEntity);
            return entity;

        }


        /// <summary>
        /// Retrieve metadata for a CPCP device
        /// </summary>
        /// <param name="destinationHandle">the handle of the device for which the metadata is being requested</param>
        /// <returns>metadata for the given device</returns>
        public DeviceMetadata GetDeviceMetadata(string destinationHandle)
        {
            CpcpError cpcpError;
            Cpcp_DeviceMetadata_t cDeviceMetadata = new Cpcp_DeviceMetadata_t();
            IntPtr ptr = new IntPtr();
            // Validate parameters
            string error = null;
            if (destinationHandle == null)
            {
                error = "destinationHandle is null";
                
            }
            // IsGuid returns false for null, so a null handle is reported with this later message.
            if (!IsGuid(destinationHandle))
            {
                error = "destinationHandle is invalid";
            }
            if (error != null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, error);
                throw new CpcpException(ea);
            }

            // Do the actual work

            cpcpError = CamGetDeviceMetadataCs(m_Handle, destinationHandle, ref ptr );

            if (cpcpError == CpcpError.CPCP_SUCCESS)
            {
                // Every string is copied out of the native record before CamFreeDeviceMetadataCs
                // releases it below.
                cDeviceMetadata = (Cpcp_DeviceMetadata_t)Marshal.PtrToStructure(ptr, typeof(Cpcp_DeviceMetadata_t));
                DeviceMetadata metadata = new DeviceMetadata();

                metadata.deviceName  = CopyToManaged(cDeviceMetadata.deviceName);
                metadata.deviceType  = CopyToManaged(cDeviceMetadata.deviceType);
                metadata.osName  = CopyToManaged(cDeviceMetadata.osName);
                metadata.osVersion  = CopyToManaged(cDeviceMetadata.osVersion);
                metadata.cpcpVersion = CopyToManaged(cDeviceMetadata.cpcpVersion);
                metadata.manufacturer  = CopyToManaged(cDeviceMetadata.deviceModel.manufacturer);
                metadata.manufacturerUrl  = CopyToManaged(cDeviceMetadata.deviceModel.manufacturerUrl);
                metadata.modelName  = CopyToManaged(cDeviceMetadata.deviceModel.modelName);
                metadata.modelNumber  = CopyToManaged(cDeviceMetadata.deviceModel.modelNumber);
                metadata.modelUrl  = CopyToManaged(cDeviceMetadata.deviceModel.modelUrl);
                metadata.presentationUrl  = CopyToManaged(cDeviceMetadata.deviceModel.presentationUrl);
                metadata.firmwareVersion  = CopyToManaged(cDeviceMetadata.firmwareVersion);
                metadata.serialNumber  = CopyToManaged(cDeviceMetadata.serialNumber);
                metadata.location  = CopyToManaged(cDeviceMetadata.location);
                metadata.geoLocation = CopyToManaged(cDeviceMetadata.geoLocation);
                metadata.metadataVersion = cDeviceMetadata.metadataVersion;
                // The address comes from enet for ETHERNET and UNKNOWN and from wifi for WIFI.
                // NONE leaves addr null, and any other value leaves the type unset as well.
                metadata.commChannel = new CommChannelInfo();
                metadata.commChannel.properties = new CommChannelProperties();
                if (cDeviceMetadata.commChannel.type == Cpcp_ChannelType_e.ETHERNET)
                {
                    metadata.commChannel.type = CommChannelInfo.ETHERNET;
                    metadata.commChannel.properties.addr = CopyToManaged(cDeviceMetadata.commChannel.properties.enet.addr);
                }
                else if (cDeviceMetadata.commChannel.type == Cpcp_ChannelType_e.WIFI)
                {
                    metadata.commChannel.type = CommChannelInfo.WIFI;
                    metadata.commChannel.properties.addr = CopyToManaged(cDeviceMetadata.commChannel.properties.wifi.addr);
                }
                else if (cDeviceMetadata.commChannel.type == Cpcp_ChannelType_e.UNKNOWN)
                {
                    metadata.commChannel.type = CommChannelInfo.UNKNOWN;
                    metadata.commChannel.properties.addr = CopyToManaged(cDeviceMetadata.commChannel.properties.enet.addr);
                }
                else if (cDeviceMetadata.commChannel.type == Cpcp_ChannelType_e.NONE)
                {
                    metadata.commChannel.type = CommChannelInfo.NONE;
                }


                CamFreeDeviceMetadataCs(ref ptr);

                return metadata;
            }
            else
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError, "GetDeviceMetatdata failed");
                throw new CpcpException(ea);
            }
        }


        /// <summary>
        /// This API is used by a CPCP application to send the following, in any
        /// combination, to a remote device and receive a response. None, one, or
        /// both of sendBuffer and metadata can be null.
        /// 
        ///    . metadata, to provide information needed for a specific application.
        ///    If metadata is null then the default data embedded in the CPCP header is sent. 
        ///    
        ///    . An arbitrary block of data, given by sendBuffer.  This parameter can be null.  
        ///    The amount of data is reported by the array length field in the receiving
        ///    implementation
        ///    
        ///    NOTE: sending a NULL sendBuffer (or a zero data length) and null metadata is
        ///    supported. This would be used to send a “null” or heartbeat message.
        /// </summary>
        /// <param name="destinationHandle">identifier for the remote device. The identifier must be used in
        /// subsequent operations with the remote device
        /// </param>
        /// <param name="metadata">information needed for a specific application. Metadata can be null</param>
        /// <param name="sendBuffer">arbitrary block of data. The size of this data is sent to the opposite
        /// implementation. To send an empty packet from C#, this value is
        /// explicitly null and the size is zero</param>
        /// <returns>arbitrary block of data from receiver. May be null on successful return, if the
        /// implementation does not send a response block or the size is zero</returns>
        public byte[] SendData(string destinationHandle, string metadata, byte[] sendBuffer)
        {
            byte[] response = null;

            // Validate parameters
            string error = null;
            if (destinationHandle == null)
            {
                error = "destinationHandle is null";
            }
            if (!IsGuid(destinationHandle))
            {
                error = "destinationHandle is invalid";
            }
            if (error != null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, error);
                throw new CpcpException(ea);
            }

            
            // Do the actual work
            CpcpError cpcpError;

            //response buffer
            IntPtr pNativeSendBuffer = new IntPtr();
            IntPtr pNativeResponseBuffer =new IntPtr();
            int responseBufferLength = 0;
            int nativeSendBufferSize = 0;

            // Copy managed send buffer to native memory
            if (sendBuffer != null && sendBuffer.Length > 0)
            {
                nativeSendBufferSize = sendBuffer.Length;
                pNativeSendBuffer = Marshal.AllocCoTaskMem(nativeSendBufferSize);
                Marshal.Copy(sendBuffer, 0, pNativeSendBuffer, nativeSendBufferSize);
            }


            IntPtr strMetadata = CopyToNative(metadata);
            cpcpError = CamSendDataCs(m_Handle, destinationHandle, strMetadata, pNativeSendBuffer, nativeSendBufferSize, ref pNativeResponseBuffer, ref responseBufferLength);
            FreeNativeMemory(  strMetadata);
                

            if (cpcpError == CpcpError.CPCP_SUCCESS)
            {
                // The response is copied and freed only when the call succeeded and the length is
                // positive. A zero length leaves response null.
                if (responseBufferLength > 0)
                {
                    response = new byte[responseBufferLength];

                    Marshal.Copy(pNativeResponseBuffer, response, 0, responseBufferLength);
                    CamFreeSendDataCs(pNativeResponseBuffer);
                }
                
            }
            // The send buffer is freed on both outcomes. When nothing was allocated the pointer is
            // still zero, and freeing it has no effect.
            Marshal.FreeCoTaskMem(pNativeSendBuffer);
            
            
            if (cpcpError != CpcpError.CPCP_SUCCESS)
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError, "SendData failed");
                throw new CpcpException(ea);
            }
            return response;
        }


        /// <summary>
        /// This API (blocking) is used by a CPCP application to send a file and a
        /// metadata block in any combination to a remote device. Metadata can be
        /// null. Data is transferred in 1KB chunks at a time.
        /// </summary>
        /// <param name="destinationHandle">The remote device's identifier.The identifier can be retrieved
        /// via FoundDevice,GetApplicationList, or FindDeviceByUrl.</param>
        /// <param name="metadata">information needed for a specific application. Metadata can be null</param>
        /// <param name="filename">MUST be a full path, not just the file name</param>
        public void SendFile(
            string destinationHandle,
            string metadata,
            string filename)
        {
            
            // Validate parameters
            string error = null;
            if (destinationHandle == null)
            {
                error = "destinationHandle is null";
            }
            if (!IsGuid(destinationHandle))
            {
                error = "destinationHandle is invalid";
            }
            if (filename == null)
            {
                error = "filename is null";
            }
            // File.Exists returns false for null, so a null filename reports this later message.
            if (!System.IO.File.Exists(filename))
            {
                error = "file does not exist";
            }
            if (error != null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, error);
                throw new CpcpException(ea);
            }

            // Do the actual work
            CpcpError cpcpError;
            uint identifier = 0;
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);

            IntPtr strMetadata  = CopyToNative(metadata);
            IntPtr strFileName =CopyToNative(filename);
            // The size is passed in whole kilobytes through integer division: a 2,500-byte file is
            // sent as 2 and a 1,000-byte file as 0. The value 1 makes the call block until the
            // transfer ends.
            cpcpError = CamSendFile(m_Handle, destinationHandle, strMetadata, strFileName, (uint) (fileInfo.Length / 1024), 1, ref identifier);
            FreeNativeMemory( strMetadata);
            FreeNativeMemory( strFileName);
            

            if (cpcpError != CpcpError.CPCP_SUCCESS)
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError,"SendFile failed");
                throw new CpcpException(ea);
            }
        }

        /// <summary>
        /// Non-blocking. Use SendFileAsyncStatusCallbackFunction to get status
        /// </summary>
        /// <param name="destinationHandle">The remote device's identifier.The identifier can be retrieved
        /// via FoundDevice,GetApplicationList, or FindDeviceByUrl.
        ///</param> 
        /// <param name="metadata">information needed for a specific application. Metadata can be null</param>
        /// <param name="filename">Fully qualified path of the file to be sent to the remote device</param>
        /// <returns>The file description. This identifies the file and the status information returned in
        /// SendFileAsyncStatusCallbackFunction</returns>
        /// 
        public FileDescription SendFileAsync(
            string destinationHandle,
            string metadata,
            string filename)
        {
            // Validate parameters
            string error = null;
            if (destinationHandle == null)
            {
                error = "destination handle is null";
            }
            if (!IsGuid(destinationHandle))
            {
                error = "destination handle is invalid";
            }
            if (filename == null)
            {
                error = "filename is null";
            }
            if (!System.IO.File.Exists(filename))
            {
                error = "file does not exist";
            }
            if (error != null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, error);
                throw new CpcpException(ea);
            }

            // Do the actual work
            CpcpError cpcpError = CpcpError.CPCP_SUCCESS;
            uint identifier = 0;
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);

            IntPtr strMetadata = CopyToNative(metadata);
            IntPtr strFilename = CopyToNative(filename);
            // The value 0 makes the call return at once. Progress then arrives through the
            // send-file status callback with the identifier written here.
            cpcpError = CamSendFile(m_Handle, destinationHandle, strMetadata, strFilename, (uint)(fileInfo.Length / 1024), 0, ref identifier);
            FreeNativeMemory(strMetadata);
            FreeNativeMemory(strFilename);

            if (cpcpError != CpcpError.CPCP_SUCCESS)
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError, "SendFileAsync failed");
                throw new CpcpException(ea);
            }

            // The returned description carries the same identifier and kilobyte size.
            // CancelSendFile and GetFileStatus pass that identifier back to the library.
            return new FileDescription(identifier, filename, (uint)(fileInfo.Length / 1024));
        }


        /// <summary>
        /// Cancel an existing asynchronous I/O send file operation referenced by the
        /// FileDescription parameter. Can only be used to cancel send file (from file
        /// system) operations.
        /// </summary>
        /// <param name="info">File description (returned from previous SendFileAsyncFile call)</param>
        /// <returns>FileStatus information</returns>
        public FileStatusInfo CancelSendFile(FileDescription info)
        {
         
            if (info == null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, "FileDescription object is null");
                throw new CpcpException(ea);                
            }
            IntPtr pStatusInfo = new IntPtr();
            
            // Do the actual work
            CpcpError cpcpError = CamCancelSendFileCs(m_Handle, info.identifier, ref pStatusInfo);

            if (cpcpError != CpcpError.CPCP_SUCCESS)
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError, "CancelSendFile failed");
                throw new CpcpException(ea);
            }

            // The status record is read from the pointer that the library filled in, and converted
            // into a managed FileStatusInfo with a fresh FileDescription.
            Cpcp_FileStatusInfo_t cFileStatusInfo = (Cpcp_FileStatusInfo_t)Marshal.PtrToStructure(pStatusInfo, typeof(Cpcp_FileStatusInfo_t));
            FileStatusInfo statusInfo = new FileStatusInfo();
            statusInfo.info = new FileDescription(cFileStatusInfo.identifier, CopyToManaged(cFileStatusInfo.filename), cFileStatusInfo.filesize);
            statusInfo.kBytesTransferred = cFileStatusInfo.kBytesTransferred;
            statusInfo.status = cFileStatusInfo.status;
            
            return statusInfo;

        }


        /// <summary>
        /// Get status for a file transfer which was started with SendFileAsync (not
        /// blocking mode).
        /// </summary>
        /// <param name="info">File description (returned from previous SendFileAsync call)</param>
        /// <returns>FileStatus information</returns>
        public FileStatusInfo GetFileStatus(

            FileDescription info
        )
        {
            if (info == null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, "FileDescription class is null");
                throw new CpcpException(ea);   
            }
            IntPtr pStatusInfo = new IntPtr();

            // Do the actual work
            CpcpError cpcpError = CamGetFileStatusCs(m_Handle, info.identifier, ref pStatusInfo);
            FileStatusInfo statusInfo = null;

            if (cpcpError == CpcpError.CPCP_SUCCESS)
            {
                // Built the same way as in CancelSendFile: identifier, decoded filename and size
                // go into a new FileDescription.
                Cpcp_FileStatusInfo_t cFileStatusInfo = (Cpcp_FileStatusInfo_t)Marshal.PtrToStructure(pStatusInfo, typeof(Cpcp_FileStatusInfo_t));
                statusInfo = new FileStatusInfo();
                statusInfo.info = new FileDescription(cFileStatusInfo.identifier, CopyToManaged(cFileStatusInfo.filename), cFileStatusInfo.filesize);
                statusInfo.kBytesTransferred = cFileStatusInfo.kBytesTransferred;
                statusInfo.status = cFileStatusInfo.status;
            }
            else
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError, "GetFileStatus failed");
                throw new CpcpException(ea);
            }

            return statusInfo;
        }
    
        /// <summary>
        /// Find CPCP-enabled applications on a specific device.
        /// </summary>
        /// <param name="destinationHandle">The destination for this search. This can be the generic device
        /// handle of the local machine, or a destination device returned via
        /// FoundDevice</param>
        /// <param name="applicationType">An optional filter for the the application type.If null, applications of
        /// all application types are returned</param>
        /// <returns>The applications found on the device</returns>
     
        public ApplicationDescription[] GetApplicationList( 
            string destinationHandle,
            string applicationType
        )
        {
            // Validate parameters
            string error = null;
            if (destinationHandle == null)
            {
                error = "destinationHandle is null";
            }
            if (!IsGuid(destinationHandle))
            {
                error = "destinationHandle is invalid";
            }
            // A null applicationType is allowed and asks the library for applications of every
            // type.
            if ((applicationType != null) && !IsValidString(applicationType))
            {
                error = "application type is invalid";
            }
            if (error != null)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_PARAMETER, error);
                throw new CpcpException(ea);
            }
            ApplicationDescription[] listToReturn = null;

            // Do the actual work
            CpcpError cpcpError = CpcpError.CPCP_SUCCESS;
          
            IntPtr pAppDescriptions =new IntPtr();
            int nLen = 0;

            // Get the application list here
            cpcpError = CamGetApplicationListCs(m_Handle, destinationHandle, applicationType, ref pAppDescriptions, ref nLen);         

            if (cpcpError == CpcpError.CPCP_SUCCESS)
            {  
                // nLen entries are read in order. With nLen 0 the loop does not run and an empty
                // array is returned.
                listToReturn = new ApplicationDescription[nLen];
                Cpcp_Application_Description_t cur = new Cpcp_Application_Description_t();
                
                IntPtr p = pAppDescriptions;

                for (int i = 0; i < nLen; i++)
                {
                    // The same instance is overwritten for each entry. Its strings are copied out
                    // before the pointer moves on by the marshalled size of one entry.
                    Marshal.PtrToStructure(p, cur);
                    string nameIn =CopyToManaged(cur.name);
                    string typeIn = CopyToManaged(cur.type);

                    listToReturn[i] = new ApplicationDescription(nameIn, typeIn, cur.handle);
                    p += Marshal.SizeOf(cur);
                }

                // The list is freed with the same pointer and count that the library returned,
                // after every entry has been copied.
                CamFreeApplicationListCs(pAppDescriptions, nLen);
            }
            else if (cpcpError != CpcpError.CPCP_SUCCESS)
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError, "GetApplicationList failed");
                throw new CpcpException(ea);
            
            }
            return listToReturn;
        }

        public void EnableDebugMessageLogging(bool Enable)
        {
            CpcpError cpcpError;
            
            if (Enable)
            {
                // The library takes an int flag: 1 turns debug logging on and 0 turns it off.
                cpcpError = CamEnableDebugLog(1);
            }
            else
            {
                cpcpError = CamEnableDebugLog(0);
            }

            if (cpcpError != CpcpError.CPCP_SUCCESS)
            {
                ExceptionArgs ea = new ExceptionArgs(cpcpError, "EnableDebugMessageLogging failed");
                throw new CpcpException(ea);
            }
        }


        /// <summary>
        /// Returns null before a successful device registration and after Dispose.
        /// </summary>
        public string GetDeviceHandle()
        {
            return m_deviceHandle;
        }

        public string GetApplicationHandle()
        {
            return m_Handle;
        }

        #endregion public methods

        #region call back methods

        /// <summary>
        /// Called by the library when it needs this device's metadata. Application values win field
        /// by field, and a null or empty application value falls back to what the OS reports, as do
        /// all values when there is no callback or it returns null. Every
        /// path returns an error code rather than throwing, so no exception travels back into
        /// native code.
        /// </summary>
        CpcpError RetrieveDeviceMetadataCInterface( IntPtr deviceMetadata )
        {
            // Starts as an instance with null fields, so when there is no callback or the callback
            // returns null, every field falls back to the operating system value.
            ProvidedDeviceMetadata appProvidedMetadata = new ProvidedDeviceMetadata();
            ProvidedDeviceMetadata systemMetadata =null;
            

            Cpcp_DeviceMetadata_t cDeviceMetadata= new Cpcp_DeviceMetadata_t();

            try
            {
                // Read on every callback, so the fallback values reflect the current machine name
                // and WMI data.
                systemMetadata = GetMetadataFromOS();

                if (m_RetrieveDeviceMetadata != null)
                {
                    //Invoke callback
                    appProvidedMetadata = m_RetrieveDeviceMetadata() ?? appProvidedMetadata;

                    // The early return happens before any native memory is allocated, so nothing
                    // needs freeing on this path.
                    if(!IsValidMetadata(appProvidedMetadata))
                    {
                        return CpcpError.CPCP_BAD_PARAMETER;
                    }
                }

                // Each field follows the same rule: a non-empty application value wins, otherwise
                // the OS value is used. If both are null the native pointer stays zero. For
                // example, an application deviceName of "" yields the machine name.
                if ((appProvidedMetadata.deviceName != null) && (appProvidedMetadata.deviceName != ""))
                {
                    cDeviceMetadata.deviceName = CopyToNative(appProvidedMetadata.deviceName);
                } 
                else
                {
                    cDeviceMetadata.deviceName = CopyToNative(systemMetadata.deviceName);
                }
                if ((appProvidedMetadata.deviceType != null) && (appProvidedMetadata.deviceType != ""))
                {
                    cDeviceMetadata.deviceType = CopyToNative(appProvidedMetadata.deviceType);
                }
                else
                {
                    cDeviceMetadata.deviceType = CopyToNative(systemMetadata.deviceType);
                }
                if ((appProvidedMetadata.osName != null) && (appProvidedMetadata.osName != ""))
                {
                    cDeviceMetadata.osName = CopyToNative(appProvidedMetadata.osName);
                }
                else
                {
                    cDeviceMetadata.osName = CopyToNative(systemMetadata.osName);
                }
                if ((appProvidedMetadata.osVersion != null) && (appProvidedMetadata.osVersion != ""))
                {
                    cDeviceMetadata.osVersion = CopyToNative(appProvidedMetadata.osVersion);
                }
                else
                {
                    cDeviceMetadata.osVersion = CopyToNative(systemMetadata.osVersion);
                }
                if ((appProvidedMetadata.manufacturer != null) && (appProvidedMetadata.manufacturer != ""))
                {
                    cDeviceMetadata.deviceModel.manufacturer = CopyToNative(appProvidedMetadata.manufacturer);
                }
                else
                {
                    cDeviceMetadata.deviceModel.manufacturer = CopyToNative(systemMetadata.manufacturer);
                }
                if ((appProvidedMetadata.manufacturerUrl != null) && (appProvidedMetadata.manufacturerUrl != ""))
                {
                    cDeviceMetadata.deviceModel.manufacturerUrl = CopyToNative(appProvidedMetadata.manufacturerUrl);
                }
                else
                {
                    cDeviceMetadata.deviceModel.manufacturerUrl = CopyToNative(systemMetadata.manufacturerUrl);
                }
                if ((appProvidedMetadata.modelName != null) && (appProvidedMetadata.modelName != ""))
                {
                    cDeviceMetadata.deviceModel.modelName = CopyToNative(appProvidedMetadata.modelName);
                }
                else
                {
                    cDeviceMetadata.deviceModel.modelName = CopyToNative(systemMetadata.modelName);
                }
                if ((appProvidedMetadata.modelNumber != null) && (appProvidedMetadata.modelNumber != ""))
                {
                    cDeviceMetadata.deviceModel.modelNumber = CopyToNative(appProvidedMetadata.modelNumber);
                }
                else
                {
                    cDeviceMetadata.deviceModel.modelNumber = CopyToNative(systemMetadata.modelNumber);
                }
                if ((appProvidedMetadata.modelUrl != null) && (appProvidedMetadata.modelUrl != ""))
                {
                    cDeviceMetadata.deviceModel.modelUrl = CopyToNative(appProvidedMetadata.modelUrl);
                }
                else
                {
                    cDeviceMetadata.deviceModel.modelUrl = CopyToNative(systemMetadata.modelUrl);
                }
                if ((appProvidedMetadata.presentationUrl != null) && (appProvidedMetadata.presentationUrl != ""))
                {
                    cDeviceMetadata.deviceModel.presentationUrl = CopyToNative(appProvidedMetadata.presentationUrl);
                }
                else
                {
                    cDeviceMetadata.deviceModel.presentationUrl = CopyToNative(systemMetadata.presentationUrl);
                }
                if ((appProvidedMetadata.firmwareVersion != null) && (appProvidedMetadata.firmwareVersion != ""))
                {
                    cDeviceMetadata.firmwareVersion = CopyToNative(appProvidedMetadata.firmwareVersion);
                }
                else
                {
                    cDeviceMetadata.firmwareVersion = CopyToNative(systemMetadata.firmwareVersion);
                }
                if ((appProvidedMetadata.serialNumber != null) && (appProvidedMetadata.serialNumber != ""))
                {
                    cDeviceMetadata.serialNumber = CopyToNative(appProvidedMetadata.serialNumber);
                }
                else
                {
                    cDeviceMetadata.serialNumber = CopyToNative(systemMetadata.serialNumber);
                }
                if ((appProvidedMetadata.location != null) && (appProvidedMetadata.location != ""))
                {
                    cDeviceMetadata.location = CopyToNative(appProvidedMetadata.location);
                }
                else
                {
                    cDeviceMetadata.location = CopyToNative(systemMetadata.location);
                }
                if ((appProvidedMetadata.geoLocation != null) && (appProvidedMetadata.geoLocation != ""))
                {
                    cDeviceMetadata.geoLocation = CopyToNative(appProvidedMetadata.geoLocation);
                }
                else
                {
                    cDeviceMetadata.geoLocation = CopyToNative(systemMetadata.geoLocation);
                }

                cDeviceMetadata.metadataVersion = m_DeviceMetadataVersion;

                // Raising the exception here sends control to the outer catch, which turns it into
                // CPCP_FAILURE for the library.
                if (m_currentCommChannel == null)
                {
                    ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_INTERNAL_EXCEPTION, "Current comm channel not set");
                    throw new CpcpException(ea);
                }
                int type = m_currentCommChannel.getType();
                
                // Only the member that matches the channel type gets an address. GetIpAddress only
                // ever stores ETHERNET or WIFI channels.
                if (type == CommChannel.ETHERNET)
                {
                    cDeviceMetadata.commChannel.type = Cpcp_ChannelType_e.ETHERNET;                    
                    cDeviceMetadata.commChannel.properties.enet.addr = CopyToNative(m_currentCommChannel.getIpAddress());
                }
                if (type == CommChannel.WIFI)
                {
                    cDeviceMetadata.commChannel.type = Cpcp_ChannelType_e.WIFI;
                    cDeviceMetadata.commChannel.properties.wifi.addr = CopyToNative(m_currentCommChannel.getIpAddress());
                }
                cDeviceMetadata.commChannel.properties.enet.fqdn = IntPtr.Zero;  //We don't expose fqdn in C#
                cDeviceMetadata.commChannel.properties.wifi.fqdn = IntPtr.Zero;  //We don't expose fqdn in C#
                cDeviceMetadata.commChannel.properties.wifi.ssid = IntPtr.Zero;    //We don't expose ssid in C#

                
                // The library copies the fields into its own record. Every string allocated above
                // is then freed, and so is whichever address was set.
                CpcpError cpcpError = CamAllocAndCopyDeviceMetadataFieldsCs(deviceMetadata, cDeviceMetadata);
                FreeNativeMemory(cDeviceMetadata.deviceName);
                FreeNativeMemory(cDeviceMetadata.deviceType);
                FreeNativeMemory(cDeviceMetadata.osName);
                FreeNativeMemory(cDeviceMetadata.osVersion);
                FreeNativeMemory(cDeviceMetadata.deviceModel.manufacturer);
                FreeNativeMemory(cDeviceMetadata.deviceModel.manufacturerUrl);
                FreeNativeMemory(cDeviceMetadata.deviceModel.modelName);
                FreeNativeMemory(cDeviceMetadata.deviceModel.modelNumber);
                FreeNativeMemory(cDeviceMetadata.deviceModel.modelUrl);
                FreeNativeMemory(cDeviceMetadata.deviceModel.presentationUrl);
                FreeNativeMemory(cDeviceMetadata.firmwareVersion);
                FreeNativeMemory(cDeviceMetadata.serialNumber);
                FreeNativeMemory(cDeviceMetadata.location);
                FreeNativeMemory(cDeviceMetadata.geoLocation);

                if (cDeviceMetadata.commChannel.properties.enet.addr != IntPtr.Zero)
                {
                    FreeNativeMemory(cDeviceMetadata.commChannel.properties.enet.addr);
                }
                if (cDeviceMetadata.commChannel.properties.wifi.addr != IntPtr.Zero)
                {
                    FreeNativeMemory(cDeviceMetadata.commChannel.properties.wifi.addr);
                }
                // The library's copy result is returned as-is, so an allocation failure inside the
                // library reaches it as that library's own code.
                return cpcpError;
            }
            catch
            {
                // Catching every exception keeps managed exceptions from unwinding into the native
                // caller, which only receives an error code.
                return CpcpError.CPCP_FAILURE;
            }
        }

       
        CpcpError FoundDeviceCInterface(
          IntPtr deviceType,
          int metadataVersion,
          string deviceHandle,
          uint identifier
        )
        {
            CpcpError retCode = CpcpError.CPCP_SUCCESS;
            try
            {
                // The type is decoded even when no application callback is set. That cannot happen
                // when the constructor wired this delegate, since it is created only for a
                // non-null callback.
                string managedDeviceType = CopyToManaged(deviceType);

                if (m_FoundDevice != null)
                {
                    //Invoke callback
                    m_FoundDevice(managedDeviceType, metadataVersion, deviceHandle, identifier);
                }

            }
            catch
            {
                retCode = CpcpError.CPCP_FAILURE;

            }

            return retCode;
        }


        CpcpError ReceiveDataCInterface(
          IntPtr pMetadata,
          IntPtr receiveBuffer,
          int receiveBufferLength,
          string senderHandle,
          ref IntPtr responseBuffer,
          IntPtr responseBufferLength
        )
        {
            CpcpError cpcpError;
            byte[] nativeReceiveBuffer = null;
            byte[] sendBuffer = null;

            int sendBufferLength = 0;

            try
            {
                string metadata = CopyToManaged(pMetadata);
                
                // A zero length leaves the managed buffer null, so the application sees null
                // rather than an empty array.
                if (receiveBufferLength != 0)
                {
                    nativeReceiveBuffer = new byte[receiveBufferLength];
                    Marshal.Copy(receiveBuffer, nativeReceiveBuffer, 0, receiveBufferLength);
                }

                sendBuffer = m_ReceiveData(senderHandle,metadata,nativeReceiveBuffer);

                cpcpError = CpcpError.CPCP_SUCCESS;
                if (sendBuffer != null)
                {
                    // The response is staged in temporary memory, copied by
                    // CamAllocAndCopyBufferCs into library-owned memory at responseBuffer, and the
                    // temporary copy is freed right away.
                    IntPtr pNativeSendBuffer = Marshal.AllocCoTaskMem(sendBuffer.Length);
                    Marshal.Copy(sendBuffer, 0, pNativeSendBuffer, sendBuffer.Length);
                    sendBufferLength = sendBuffer.Length;
                    cpcpError = CamAllocAndCopyBufferCs(ref responseBuffer, pNativeSendBuffer, sendBufferLength);
                    Marshal.FreeCoTaskMem(pNativeSendBuffer);
                }

                // The length is written through the library's pointer. It stays 0 when the
                // application returns null or the copy fails.
                Marshal.WriteInt32(responseBufferLength, cpcpError == CpcpError.CPCP_SUCCESS ? sendBufferLength : 0);
            }
            catch
            {
                cpcpError = CpcpError.CPCP_FAILURE;
            }
            return cpcpError;
        }


        void ReceiveFileStatusCInterface(
            IntPtr pFilename,
            uint filesize,
            uint identifier,
            uint kBytesTransferred,
            FileStatus status
        )
        {
            // Both status callbacks return void to the library, so exceptions from decoding or
            // from the application are caught and dropped.
            if (m_ReceiveFileStatus != null)
			{
                try
                {
                    string filename = CopyToManaged(pFilename);
                    FileStatusInfo fileStatusInfo = new FileStatusInfo();
                    fileStatusInfo.info = new FileDescription(identifier, filename, filesize);
                    fileStatusInfo.status = status;
                    fileStatusInfo.kBytesTransferred = kBytesTransferred;
                    //Invoke callback
                    m_ReceiveFileStatus(fileStatusInfo);
                }
                catch { }
            }
        }


        void SendFileAsyncStatusCInterface(
            IntPtr pFilename,
            uint filesize,
            uint identifier,
            uint kBytesTransferred,
            FileStatus status
        )
        {
            // Same handling as ReceiveFileStatusCInterface, but it forwards to the send-side
            // status callback for transfers started by SendFileAsync.
            if (m_SendFileAsyncStatus != null)
			{
                try
                {
                    string filename = CopyToManaged(pFilename);
                    FileStatusInfo fileStatusInfo = new FileStatusInfo();
                    fileStatusInfo.info = new FileDescription(identifier, filename, filesize);
                    fileStatusInfo.status = status;
                    fileStatusInfo.kBytesTransferred = kBytesTransferred;
                    //Invoke callback
                    m_SendFileAsyncStatus(fileStatusInfo);
                }
                catch { }
            }
        }



        CpcpError ReceiveFileCInterface(
            string senderHandle,
            IntPtr pMetadata,
            uint identifier,
            IntPtr pReceiveFilename,
            uint filesize,
            IntPtr saveFileInfo)
        {
            try
            {

                string metadata = CopyToManaged(pMetadata);
                string receiveFilename = CopyToManaged(pReceiveFilename);

                // The application decides whether and where to save. Its answer is checked and
                // then written into the library's save-info record.
                SaveFileInfo info = m_ReceiveFile(senderHandle, metadata, new FileDescription(identifier, receiveFilename, filesize));

                //Check that file is accessible
                try
                {
                    // An existing file is rejected only if it is marked read-only. A missing file
                    // is created empty by opening it for appending and closing it again, which
                    // proves the path is writable.
                    if (System.IO.File.Exists(info.absolutePath))
                    {
                        System.IO.FileAttributes fa = System.IO.File.GetAttributes(info.absolutePath);
                        if ((fa & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                            return CpcpError.CPCP_BAD_FILE;
                    }
                    else
                    {
                        System.IO.FileStream i = System.IO.File.Open(info.absolutePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.None);
                        i.Close();
                    }
                }
                catch
                {
                    // Any exception while probing the path, including one from an invalid path,
                    // rejects the file with CPCP_BAD_FILE instead of CPCP_FAILURE.
                    return CpcpError.CPCP_BAD_FILE;
                }

                Cpcp_SaveFileInfo_t cInfo = new Cpcp_SaveFileInfo_t();
                cInfo.save = info.save ? 1 : 0;

                IntPtr nativeString = CopyToNative(info.absolutePath);
                cInfo.absolutePath = nativeString;

                // The library copies save and the path string into saveFileInfo, so the temporary
                // native path is freed right after.
                CpcpError cpcpError = CamAllocAndCopySaveFileInfoFieldsCs(saveFileInfo, cInfo);

                FreeNativeMemory(nativeString);

                return cpcpError;

            }
            catch
            {
                return CpcpError.CPCP_FAILURE;
            }
        }


        #endregion call back methods

        #region support methods

        /// <summary>
        /// One usable interface found by GetIpAddress. type is CommChannel.WIFI or
        /// CommChannel.ETHERNET, and ipAddress is its first IPv4 unicast address, or null if it has
        /// none.
        /// </summary>
        struct interfaceEntry
        {
            public int type;
            public string ipAddress;
        }


        private string GetIpAddress(CommChannel preferredCommChannel)
        {
    
            string preferredIpAddress = preferredCommChannel.getIpAddress();
            int preferredType = preferredCommChannel.getType();

            if (preferredType != CommChannel.ANY && preferredType != CommChannel.ETHERNET && preferredType != CommChannel.WIFI)
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_COMM_CHANNEL, "Bad CommChannel type");
                throw new CpcpException(ea);
            }


            if (preferredIpAddress == null)
            {
                preferredIpAddress = "";
            }
            if (preferredIpAddress.Trim() == "0.0.0.0")
            {
                preferredIpAddress = "";
            }

            // verify ip address is parsable
            // Only IPv4 is supported on Ethernet and IPv6 is not supported on ethernet
            if (preferredIpAddress != null && preferredIpAddress != "")
            {
                IPAddress addr;

                try
                {
                    addr = IPAddress.Parse(preferredIpAddress);

                }
                catch
                {
                    ExceptionArgs ea1 = new ExceptionArgs(CpcpError.CPCP_BAD_COMM_CHANNEL, "Bad Ethernet IP address: " + preferredIpAddress);
                    throw new CpcpException(ea1);                    
                }
                
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_BAD_COMM_CHANNEL, "Ethernet IPv6 addresses are not supported: " + preferredIpAddress);
                    throw new CpcpException(ea);                    
                }
            }
             


            List<interfaceEntry> list = new List<interfaceEntry>();
            System.Net.NetworkInformation.NetworkInterface[] adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            foreach (System.Net.NetworkInformation.NetworkInterface a in adapters)
            {
                // Only interfaces that are up and are Wireless80211 or Ethernet become candidates;
                // loopback, tunnels and other kinds are skipped.
                if (a.OperationalStatus.Equals (System.Net.NetworkInformation.OperationalStatus.Up))            
                {
                    interfaceEntry entry = new interfaceEntry();
                    if (a.NetworkInterfaceType.Equals(System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211))
                    {
                        entry.type = CommChannel.WIFI;
                    }
                    else if ( a.NetworkInterfaceType.Equals( System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ))
                    {
                        entry.type = CommChannel.ETHERNET;
                    }
                    else
                    {
                        continue;
                    }


                    System.Net.NetworkInformation.IPInterfaceProperties props = a.GetIPProperties();
                    // Only the first IPv4 address of each interface is kept, so a preferred
                    // address that is a second IPv4 address on the same adapter will not match.
                    foreach (System.Net.NetworkInformation.IPAddressInformation p in props.UnicastAddresses)
                    {
                        if (p.Address.AddressFamily.Equals (System.Net.Sockets.AddressFamily.InterNetwork ))
                        {
                            entry.ipAddress = p.Address.ToString();
                            break;
                        }
                    }

                    list.Add(entry);
                }
            }

            //if the Wifi ip address is specified but Ethernet is also up, force the connection to just the WiFi, and the same for ethernet
            bool found = false;
            interfaceEntry chosenEntry = new interfaceEntry();
            if (list.Count > 0)
            {
                foreach (interfaceEntry entry in list)
                {
                    if (preferredType == CommChannel.ANY)
                    {
                        if (preferredIpAddress == "" || preferredIpAddress == null || preferredIpAddress == entry.ipAddress)
                        {
                            chosenEntry = entry;
                            found = true;
                            break;
                        }

                    }
                    else if (preferredType == entry.type)
                    {
                        if (preferredIpAddress == "" || preferredIpAddress == null || preferredIpAddress == entry.ipAddress)
                        {
                            chosenEntry = entry;
                            found = true;
                            break;
                        }
                    }
                }
            }


            if (found)
            {
                if (chosenEntry.type == CommChannel.WIFI)
                {
                    m_currentCommChannel = new CommChannel(CommChannel.WIFI, chosenEntry.ipAddress);
                }
                else
                {
                    m_currentCommChannel = new CommChannel(CommChannel.ETHERNET, chosenEntry.ipAddress);
                }
                // The returned address becomes initParams.ipAddress. It can be null if the chosen
                // adapter had no IPv4 address.
                return chosenEntry.ipAddress;
                
            }

            ExceptionArgs ea2 = new ExceptionArgs(CpcpError.CPCP_BAD_COMM_CHANNEL, "No network interface meets requirements");
            throw new CpcpException(ea2);
        }
              
       
        private bool IsGuid(string s)
        {
            if (s == null) return false;

            // Three forms are accepted: 32 hex digits, the 8-4-4-4-12 dashed form wrapped in
            // optional braces or parentheses, or a brace-and-comma list of hex groups.
            Regex guidRegEx = new Regex(@"^[A-Fa-f0-9]{32}$|^({|\()?[A-Fa-f0-9]{8}-([A-Fa-f0-9]{4}-){3}[A-Fa-f0-9]{12}(}|\))?$|^({)?[0xA-Fa-f0-9]{3,10}(, {0,1}[0xA-Fa-f0-9]{3,6}){2}, {0,1}({)([0xA-Fa-f0-9]{3,4}, {0,1}){7}[0xA-Fa-f0-9]{3,4}(}})$");

            Match match = guidRegEx.Match(s);
            return match.Success;
        }


        private bool IsValidString(string s)
        {
            return true;
        }

    

        

        

        /// <summary>
        /// Returns zero for null. Otherwise it returns CoTaskMem holding the UTF-8 bytes plus a
        /// terminating zero, for example 3 bytes for "abc" and 4 in all. Callers must release it
        /// with FreeNativeMemory.
        /// </summary>
        private IntPtr CopyToNative(string strItem)
        {

            IntPtr nativeItem;
            if (strItem == null)
            {
                return IntPtr.Zero;
            }
            try
            {
                
                // Get the bytes which represent the string
                // include space for the null terminator
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(strItem);
                byte[] bytesWithNull = new byte[bytes.Length + 1];
                bytes.CopyTo(bytesWithNull, 0);
                bytesWithNull[bytes.Length] = 0; // null termination

                // Copy the bytes to native memory
                nativeItem = Marshal.AllocCoTaskMem(bytesWithNull.Length);
                Marshal.Copy(bytesWithNull, 0, nativeItem, bytesWithNull.Length);
            }

            catch
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_INTERNAL_EXCEPTION, "Error transferring data");
                throw new CpcpException(ea);
            }
            return nativeItem;
            
        }


        private void FreeNativeMemory(IntPtr pNativeMem)
        {
            // Frees memory from CopyToNative or AllocCoTaskMem. A zero pointer is accepted and
            // ignored.
            Marshal.FreeCoTaskMem(pNativeMem);
        }

        /// <summary>
        /// Decodes a null-terminated UTF-8 native string. A zero pointer or a string of length 0
        /// both return null. Failures are raised as CpcpException with CPCP_INTERNAL_EXCEPTION.
        /// </summary>
        private string CopyToManaged(IntPtr pstrItem)
        {
            if (pstrItem == IntPtr.Zero)
            {
                return null;
            }

            string strManaged = null;
            try
            {
                byte[] n;
                int len = CamGetStringLength(pstrItem);
                
                if (len > 0)
                {
                    n = new byte[len];
                    Marshal.Copy(pstrItem, n, 0, len);
                    strManaged = System.Text.Encoding.UTF8.GetString(n);
                }
            }
            catch
            {
                ExceptionArgs ea = new ExceptionArgs(CpcpError.CPCP_INTERNAL_EXCEPTION, "Error transferring data");
                throw new CpcpException(ea);
            }
            return strManaged;
        }


        /// <summary>
        /// Builds the fallback metadata. It uses the machine name and a fixed device type, plus OS
        /// caption and version and manufacturer and model read through WMI. If a query fails its
        /// fields stay null, and if a query returns several rows the last one wins. Every other
        /// field is left null.
        /// </summary>
        ProvidedDeviceMetadata GetMetadataFromOS()
        {
            ProvidedDeviceMetadata systemMetadata = new ProvidedDeviceMetadata();

            // deviceName
            systemMetadata.deviceName = System.Environment.MachineName;

            // deviceType
            systemMetadata.deviceType = "CPCPDeviceType";

            // Get OS Name and version 
            try
            {
                System.Management.ManagementObjectSearcher operatingSystemProperties = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                foreach (System.Management.ManagementObject moOS in operatingSystemProperties.Get())
                {
                    systemMetadata.osName = moOS["Caption"].ToString();
                    systemMetadata.osVersion = moOS["Version"].ToString();
                }
            }
            catch
            {
                systemMetadata.osName = null;
                systemMetadata.osVersion = null;
            }

            // Get Manufacturer and model name
            try
            {
                System.Management.ManagementObjectSearcher moSearch = new System.Management.ManagementObjectSearcher("SELECT * FROM  Win32_ComputerSystem ");
                foreach (System.Management.ManagementObject mo in moSearch.Get())
                {
                    systemMetadata.manufacturer = mo["Manufacturer"].ToString();
                    systemMetadata.modelName = mo["Model"].ToString();
                }
            }
            catch
            {
                systemMetadata.manufacturer = null;
                systemMetadata.modelName = null;
            }


            systemMetadata.manufacturerUrl = null;
            systemMetadata.modelNumber = null;
            systemMetadata.modelUrl = null;
            systemMetadata.presentationUrl = null;
            systemMetadata.firmwareVersion = null;
            systemMetadata.serialNumber = null;
            systemMetadata.location = null;
            systemMetadata.geoLocation = null;
            return systemMetadata;
        }
        /// <summary>
        /// Checks each of the fourteen string fields in turn with IsValidString and returns false
        /// at the first one it rejects.
        /// </summary>
        bool IsValidMetadata(ProvidedDeviceMetadata appMetadata)
        {
            if(!IsValidString(appMetadata.deviceName))
            {
                return false;
            }
            if (!IsValidString(appMetadata.deviceType))
            {
                return false;
            }
            if (!IsValidString(appMetadata.osName))
            {
                return false;
            }
            if (!IsValidString(appMetadata.osVersion))
            {
                return false;
            }
            if (!IsValidString(appMetadata.manufacturer))
            {
                return false;
            }
            if (!IsValidString(appMetadata.manufacturerUrl))
            {
                return false;
            }
            if (!IsValidString(appMetadata.modelName))
            {
                return false;
            }
            if (!IsValidString(appMetadata.modelNumber))
            {
                return false;
            }
            if (!IsValidString(appMetadata.modelUrl))
            {
                return false;
            }
            if (!IsValidString(appMetadata.presentationUrl ))
            {
                return false;
            }
            if (!IsValidString(appMetadata.firmwareVersion))
            {
                return false;
            }
            if (!IsValidString(appMetadata.serialNumber))
            {
                return false;
            }
            if (!IsValidString(appMetadata.location))
            {
                return false;
            }
            if (!IsValidString(appMetadata.geoLocation))
            {
                return false;
            }
            return true;

        }


        #endregion support methods
    }
}
