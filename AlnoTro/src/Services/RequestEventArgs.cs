/*
 * Event data for a navigation request: its state, URL, response code and headers. The derived type
 * adds the response's MIME type and body bytes.
 */
using System;
using System.Collections.Generic;

namespace AlnoTro.Services;

public class RequestEventArgs : EventArgs
{
    public NavigationState State { get; set; }

    public string Url { get; set; }

    public int ResponseCode { get; set; }

    public Dictionary<string, string> Headers { get; set; }
}

public class ResponseBytesReceivedEventArgs : RequestEventArgs
{
    public string MimeType { get; set; }

    public byte[] Data { get; set; }
}
