/*
 * Explicit message codes in ranges: 50 to 127, 200 to 214, then InvalidCommand 250 and Unknown
 * 255; NoCommand is zero.
 */
namespace loadpad.ServerTransfer
{
    public enum TypeOfMessage
    {
        NoCommand = 0,

        ConnectComplete = 50,
        Listen = 51,
        Disconnect = 52,
        Success = 77,
        ListSuccsess = 78,
        StartTransfer=88,
        FileTransferred = 123,
        TransferFailed = 124,
        FileExists = 127,

        GetState = 200,
        GetFileList = 201,
        GETFILE = 202,
        CHANGE_HEADER = 213,
        WAIT_TO_CHANGES = 214,

        InvalidCommand = 250,
        Unknown = 255
    }
}
