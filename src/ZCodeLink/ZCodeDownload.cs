/*
 * Holds two immutable download records: a progress snapshot of received and total counts, and an
 * exception carrying a message plus a numeric status code.
 */
using System;

namespace ZCodeLink {
    internal sealed class ZCodeDownloadProgress {
        internal readonly long Received;
        internal readonly long Total;
        internal ZCodeDownloadProgress(long received, long total) { Received = received; Total = total; }
    }
    internal sealed class ZCodeDownloadException : Exception {
        internal readonly int StatusCode;
        /// <summary>
        /// StatusCode stays zero when the caller passes no code.
        /// </summary>
        internal ZCodeDownloadException(string message, int statusCode = 0) : base(message) { StatusCode = statusCode; }
    }
}
