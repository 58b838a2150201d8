// Stand-in for the CBFS Connect library (callback.CBFSConnect): the errors the driver calls raise,
// carrying a Windows error code (e.g. 5 = access denied). Written from the callers.
using System;

namespace callback.CBFSConnect
{
    public class CBFSConnectException : Exception
    {
        public CBFSConnectException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }

    public class CBFSConnectCbfsException : CBFSConnectException
    {
        public CBFSConnectCbfsException(int code, string message) : base(code, message)
        {
        }
    }
}
