/*
 * Lists the error codes carried by the response types.
 */
namespace MobileDataTransferV2ServiceTypes
{
    public enum ErrorCode 
    {
        /// <summary>
        /// As 0, this is the enum default, so an unassigned non-nullable ErrorCode reads as
        /// AUTH_FAILED.
        /// </summary>
        AUTH_FAILED = 0,
        AUTH_NO_APP_ACCESS = 1,
        BAD_APP_ID = 2,
        BAD_MESSAGE_ID = 3,
        BAD_UPLOAD_KEY = 4,
        BAD_DATA_ID = 5,
        BAD_HASH = 6,
        BAD_RANGE = 7,
        CHUNK_HASH_MISMATCH = 8,
        MESSAGE_HASH_MISMATCH = 9,
        MESSAGE_ALREADY_COMPLETE = 10,
        INTERNAL_ERROR = -1,
    }

}
