using Newtonsoft.Json;
using ZACommandWrapper.Connectivity;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    /// <summary>
    /// JSON envelope with one-letter keys to keep messages short. Code, Sequence and Payload are
    /// left out when null, and Newtonsoft writes Payload as a base64 string.
    /// </summary>
    internal class RdpProxyMessage
    {
        /// <summary>
        /// Every new message takes this as its default Version, so changing it changes all messages
        /// sent.
        /// </summary>
        public static readonly uint CurrentVersion = 1;
        /// <summary>
        /// Version of proxy communication message
        /// </summary>
        [JsonProperty("V")]
        public uint Version { get; set; } = CurrentVersion;

        /// <summary>
        /// Message type of <see cref="RdpProxyMsgType"/>
        /// </summary>
        [JsonProperty("T")]
        public uint Type { get; set; }

        /// <summary>
        /// Indicate result-code of <see cref="RdpProxyResultCode"/> and control-code of <see cref="RdpProxyCtrlCode"/>
        /// </summary>
        [JsonProperty("C", NullValueHandling = NullValueHandling.Ignore)]
        public uint? Code { get; set; }

        /// <summary>
        /// Sequence for tracing request and response
        /// </summary>
        [JsonProperty("S", NullValueHandling = NullValueHandling.Ignore)]
        public uint? Sequence { get; set; }
        /// <summary>
        /// Payload of message
        /// </summary>
        [JsonProperty("P", NullValueHandling = NullValueHandling.Ignore)]
        public byte[] Payload { get; set; }
    }
}
