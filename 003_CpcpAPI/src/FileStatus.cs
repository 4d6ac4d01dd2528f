namespace CpcpAPI
{
    /// <summary>
    /// Status of file transfer.
    /// </summary>
    public enum FileStatus
    {
        /// <summary>
        /// Values are implicit and counted from 0 in declaration order, so reordering or inserting
        /// members renumbers later ones; completed is 0, which is also what an unset FileStatus
        /// holds.
        /// </summary>
        CPCP_FILE_COMPLETED,//                     /*!< File transfer is completed (success). */
        CPCP_FILE_FAILURE,//                       /*!< File transfer is failed (reason unknown). */
        CPCP_FILE_IN_PROGRESS,//                   /*!< File transfer is in progress. */
        CPCP_FILE_CANCELLED,//                     /*!< File transfer is cancelled (by user). */
        CPCP_FILE_CONNECTION_ABORTED,//            /*!< File transfer is failed (connection aborted). */
        CPCP_FILE_REJECTED_BY_RECEIVER,//          /*!< File transfer is failed (receiver rejected the file). */
        CPCP_FILE_SAVE_FAILED,//                   /*!< File transfer is failed (file save failed). */
        CPCP_DESTINATION_DOES_NOT_RECEIVE_FILES,// /*!< Destination does not receive files (map a destination as receiver). */
        CPCP_FILE_STATUS_NOT_AVAILABLE,//          /*!< File transfer status is not available (unknown file name). */
    }
}
