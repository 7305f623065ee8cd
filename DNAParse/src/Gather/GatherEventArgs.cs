/*
 * Event-argument types that carry gathering data: a completed browser action, a request for a
 * browser action (URL, optional delay, optional JavaScript), a request's URL, response code and
 * headers, a response's URL, MIME type and body bytes, and a status report with a count.
 */
using System;
using System.Collections.Generic;

namespace DNAParse.Gather
{
    public class ProcessorOperationCompletedEventArgs : EventArgs
    {
        public BrowserAction Action { get; set; }
    }

    public class RequestBrowserActionEventArgs : EventArgs
    {
        public string Url { get; set; }
        public BrowserAction Action { get; set; }
        public TimeSpan? Delay { get; set; }
        public string JavaScript { get; set; }
    }

    public class BrowserRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Url and ResponseCode are fixed at construction and have no setters; Headers is left null
        /// until a caller assigns it.
        /// </summary>
        public BrowserRequestEventArgs(string url, int responseCode)
        {
            Url = url;
            ResponseCode = responseCode;
        }

        public string Url { get; }
        public int ResponseCode { get; }
        public Dictionary<string, string> Headers { get; set; }
    }

    public class BrowserResponseEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike the request arguments, every field here is settable after construction.
        /// </summary>
        public BrowserResponseEventArgs(string url, string mimeType, byte[] data)
        {
            Url = url;
            MimeType = mimeType;
            Data = data;
        }

        public string Url { get; set; }
        public string MimeType { get; set; }
        public byte[] Data { get; set; }
    }

    public class OperationStatusEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int Count { get; set; }
        public string HoldMessage { get; set; }
        public string FilterInfo { get; set; }
    }
}
