using System;

namespace callback.CBFSConnect
{
    /// <summary>
    /// A drive error the callbacks raise themselves: ErrorCode is the Windows error code the
    /// callback hands back to the driver as its ResultCode (2 = not found, 5 = access denied, …).
    /// </summary>
    public class CBFSConnectCustomException : Exception
    {
        public CBFSConnectCustomException(int errorCode) : this(errorCode, "CBFS error " + errorCode)
        {
        }

        public CBFSConnectCustomException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
