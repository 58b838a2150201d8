/*
 * Catch-up replies deserialize into these plain classes: a response wraps a data block of virtual
 * file records with share and largest tick counters and a full-catch-up flag, plus a response
 * code, reference and message.
 */
using System.Collections.Generic;
using Common;

namespace OblaRo {

    class CatchUpResponseData {
        public List<RfVirtualFileJsonData> VirtualFiles { get; set; }
        public int ShareTick { get; set; }
        public int LargestTick { get; set; }
        public bool FullCatchup { get; set; }
    }

    class ResponseInf {
        public int ResponseCode { get; set; }
        public string Reference { get; set; }
    }

    class CatchUpResponse {
        public CatchUpResponseData Data { get; set; }
        public ResponseInf ResponseInfo { get; set; }
        public string Message { get; set; }
    }

    internal class CatchUpFile {
        public int FromTick { get; set; }
        public int InitialTick { get; set; }
        public int BatchSize { get; set; }
    }
}
