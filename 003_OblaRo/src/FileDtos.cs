/*
 * Declares an upload reply whose payload carries a URL, and three exception types that carry
 * nothing beyond their type.
 */
using System;
using Common;

namespace OblaRo
{
    class UploadFileDto: FileJsonResponse<InternalUploadFileDto> {

        public UploadFileDto() {
        }
    }

    class InternalUploadFileDto
    {
        public string Url { get; set; }

    }

    internal class MissingCreateEvent : Exception { }

    internal class FailedTalkingToApi : Exception { }

    internal class InternalNameException : Exception { }

}
