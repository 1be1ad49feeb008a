namespace Emulated.HW.IEC
{
    /// <summary>
    /// Numbers are the on-wire DOS status codes, so gaps are intentional and must not be compacted.
    /// </summary>
    public enum CbmDosErrorCodes
    {
        /// <summary>
        /// Codes below 20 report success or information rather than failure.
        /// </summary>
        ERROR_OK = 0,
        ERROR_SCRATCHED = 1,
        ERROR_PARTITION_SELECTED = 2,     /* Partition  n Selected  */
        ERROR_STATUS = 3,     /* Status of DOS	*/

        ERROR_LONGVERSION = 9,     /* Error Message shortened !	*/

        ERROR_READ_NOHEADER = 20,    /* READ ERROR (block header not found)	*/
        ERROR_READ_NOSYNC = 21,    /* READ ERROR (no sync character)	*/
        ERROR_READ_NODATA = 22,    /* READ ERROR (data block not present)	*/
        ERROR_READ_CHECKSUM = 23,    /* READ ERROR (checksum error in data block)	*/

        ERROR_WRITE_VERIFY = 25,    /* WRITE ERROR (verify error)  */
        ERROR_WRITE_PROTECT = 26,    /* WRITE PROTECT ON  */
        ERROR_READ_HDRCHECKSUM = 27,    /* READ ERROR (checksum error in header)  */
        ERROR_DISK_ID_MISMATCH = 29,    /* DISK ID MISMATCH */
        /// <summary>
        /// Values 30-34 are syntax failures in the command string rather than media faults.
        /// </summary>
        ERROR_SYNTAX_UNKNOWN = 30,
        ERROR_SYNTAX_UNABLE = 31,
        ERROR_SYNTAX_TOOLONG = 32,
        ERROR_SYNTAX_JOKER = 33,
        ERROR_SYNTAX_NONAME = 34,
        /// <summary>
        /// Kept apart from ERROR_FILE_NOT_FOUND at 62; the two share a meaning but carry distinct
        /// codes.
        /// </summary>
        ERROR_FILE_NOT_FOUND_39 = 39,

        ERROR_RECORD_MISSING = 50,    /* RECORD NOT PRESENT	*/
        ERROR_RECORD_OVERFLOW = 51,    /* OVERFLOW IN RECORD */
        ERROR_FILE_TOO_LARGE = 52,    /* FILE TOO LARGE	*/

        ERROR_WRITE_FILE_OPEN = 60,    /* WRITE FILE OPEN	*/
        ERROR_FILE_NOT_OPEN = 61,    /* FILE NOT OPEN	*/
        ERROR_FILE_NOT_FOUND = 62,    /* FILE NOT FOUND	*/
        ERROR_FILE_EXISTS = 63,    /* FILE  EXISTS	*/
        ERROR_FILE_TYPE_MISMATCH = 64,    /* FILE TYPE MISMATCH	*/
        ERROR_NO_BLOCK = 65,    /* NO BLOCK	*/
        /// <summary>
        /// Values 66 and 67 share one message but split a bad track or sector given in a command
        /// from one met through a block link.
        /// </summary>
        ERROR_ILLEGAL_TS_COMMAND = 66,    /* ILLEGAL TRACK OR SECTOR	*/
        ERROR_ILLEGAL_TS_LINK = 67,    /* ILLEGAL TRACK OR SECTOR */

        ERROR_NO_CHANNEL = 70,    /* NO CHANNEL	*/
        ERROR_DIR_ERROR = 71,    /* DIRECTORY ERROR	*/
        ERROR_DISK_FULL = 72,    /* DISK FULL	*/
        ERROR_DOSVERSION = 73,    /* unreported:  CBM DOS V2.6 1541 */
        ERROR_DRIVE_NOT_READY = 74,    /* DRIVE NOT READY	*/

        ERROR_PARTITION_ILLEGAL = 77,

        ERROR_BUFFER_TOO_SMALL = 78,
        ERROR_IMAGE_INVALID = 79,

        ERROR_UNKNOWN_DRIVECODE = 98,
        ERROR_CLOCK_UNSTABLE = 99
    }
}
