/*
 * Record states as byte values 0 to 6, with two aliases.
 */
namespace A10TXRemote.Models
{
    public enum ERecordState
        : byte
    {
        NoCardDetected = 0,
        RecordOff = 1,
        StartRecording = 2,
        RecordOn = 3,
        RecordClosing = 4,
        DiskFull = 5,
        RestartRecording = 6,
        /// <summary>
        /// Unknown equals NoCardDetected (0) and StopRecording equals RestartRecording (6), so the
        /// aliases cannot be told apart by value.
        /// </summary>
        Unknown = NoCardDetected,
        StopRecording = RestartRecording,
    }
}
