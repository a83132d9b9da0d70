/*
 * Holds one received WebSocket message with its receive result, typed by the constructor that made
 * it: close with no payload, binary with a byte array, or text with a string. The unused payload
 * is null for Binary or empty for Text. WebSocketDataEventArgs wraps an instance for event
 * delivery.
 */
using System;
using System.Net.WebSockets;

namespace BRIVERIA.Galteno
{
    /// <summary>
    /// Store received WebSocket data
    /// </summary>
    public class WebSocketData
    {
        public readonly WebSocketReceiveResult Result;
        public readonly WebSocketMessageType Type;
        public readonly byte[] Binary;
        public readonly string Text;
        public WebSocketData(WebSocketReceiveResult res)
        {
            Result = res;
            Type = WebSocketMessageType.Close;
            Binary = null;
            Text = string.Empty;
        }
        public WebSocketData(WebSocketReceiveResult res, byte[] data)
        {
            Result = res;
            Type = WebSocketMessageType.Binary;
            Binary = data;
            Text = string.Empty;
        }
        public WebSocketData(WebSocketReceiveResult res, string data)
        {
            Result = res;
            Type = WebSocketMessageType.Text;
            Binary = null;
            Text = data;
        }
    }

    public class WebSocketDataEventArgs : EventArgs
    {
        public WebSocketData Data { get; set; }            
        public WebSocketDataEventArgs(WebSocketData arg)
        {
            Data = arg;
        }
    }
}
