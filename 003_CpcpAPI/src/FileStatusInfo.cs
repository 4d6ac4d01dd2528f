using System;

namespace CpcpAPI {
    /**
     * File Descriptor
     *
     * var identifier: (uint) -- unique identifier for the file being transfered.
     * var filename: (string) -- name of file being transfered, with file extension
     * var filesize: (uint) -- size in bytes of file being transfered.
     */
     public class FileDescription {
        /// <summary>
        /// Since filesize is a uint, the largest size it can describe is 4,294,967,295 bytes.
        /// </summary>
        public uint identifier;
        public string filename;
        public uint filesize;

        public FileDescription(uint identifier, string filename, uint filesize) {
            this.identifier = identifier;
            this.filename = filename;
            this.filesize = filesize;
        }

     }

    /**
     * File Status Info
     */
    public class FileStatusInfo {
        public FileDescription info;
        /// <summary>
        /// This is a UInt64 while filesize is a uint, so the two need matching units before they
        /// are compared.
        /// </summary>
        public UInt64 kBytesTransferred;
        public FileStatus status;
    }
}
