/*
 * Keeps a single process-wide table of active signaling receivers keyed by request ID and exposes
 * them to callers. Start creates a receiver, reports its endpoints and credentials in a
 * SignalingResponse, and registers it only when both Create and Start succeed; the table holds at
 * most 10 entries. The per-ID accessors hand out the socket, endpoints and credentials only while
 * that receiver is connected, and otherwise log and return null. Entries leave the table through
 * Close, CloseAll or the receiver's FailClosed event, and each receiver's Connected and
 * Disconnected events are re-raised on the manager.
 */
using BRIVERIA.Galteno.Signaling.DataCollection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using ZACommandWrapper.Connectivity;

namespace BRIVERIA.Galteno.Signaling
{
    class SignalingReceiverManager : GaltenoLog
    {
        /// <summary>
        /// Active receivers keyed by SignalingRequest.RequestID; entries are added only after a
        /// successful Start.
        /// </summary>
        Dictionary<string, SignalingReceiver> _receiverList = new Dictionary<string, SignalingReceiver>();
        /// <summary>
        /// Lazy creates the shared instance on first access to Instance; the public constructor
        /// still allows separate instances, each with its own table.
        /// </summary>
        static readonly Lazy<SignalingReceiverManager> _lazyInstance = new Lazy<SignalingReceiverManager>(() => { return new SignalingReceiverManager(); });
        public SignalingReceiverManager()
        {
        }

        /// <summary>
        /// Re-raised from each receiver created by Start, with the receiver passed as sender, so
        /// subscribers can tell connections apart.
        /// </summary>
        public event EventHandler Connected;
        public event EventHandler Disconnected;

        public static SignalingReceiverManager Instance
        {
            get
            {
                return _lazyInstance.Value;
            }
        }

        /// <summary>
        /// Answers a signaling request by building a receiver. On success the response carries the
        /// split public and local host and port, the link name, the plain-text token and secret
        /// key, and NAT and interface details. On failure it carries the OR-ed fail flags and the
        /// exception text. The id argument goes to the receiver, while the table key is RequestID.
        /// </summary>
        public async Task<SignalingResponse> Start(string stunServerHost, string stunServerPort, SignalingRequest signalingRequest, string id)
        {
            // A repeated RequestID closes and removes the old receiver first, so the new one
            // replaces it and frees its slot before the limit check.
            if (_receiverList.ContainsKey(signalingRequest.RequestID))
            {
                LogCritical("[Start] id already exists in receiver list");
                LogCritical("[Start] remove original receiver, and generate a new one");
                Close(signalingRequest.RequestID);
            }
            // With 10 entries already present, a new ID is refused with ReachMaximum (0x08) before
            // any receiver is made.
            if (_receiverList.Count >= 10)
            {
                LogCritical("[Start] Receiver has reached maximum number of connection");
                return new SignalingResponse()
                {
                    Result = false,
                    FailReason = (byte)ReceiverEnum.Fail.ReachMaximum
                };
            }

            ReasonCollection reasonCollection = new ReasonCollection();
            SignalingReceiver receiver = new SignalingReceiver();
            // The wrappers read the manager's events when they fire, so handlers added to the
            // manager later still receive them.
            receiver.Connected += (s, e) => { Connected?.Invoke(s, e); };
            receiver.Disconnected += (s, e) => { Disconnected?.Invoke(s, e); };
            if (await receiver.Create(stunServerHost, stunServerPort, signalingRequest, id, reasonCollection).ConfigureAwait(false))
            {
                // Removing before adding keeps the handler from being attached twice to the same
                // receiver.
                receiver.FailClosed -= ReceiverFailClosedHandler;
                receiver.FailClosed += ReceiverFailClosedHandler;

                if (receiver.Start())
                {
                    // IPEndPoint text has the form host:port, so Split index 0 is the address and
                    // index 1 is the port; a null endpoint gives empty strings for both.
                    SignalingResponse result = new SignalingResponse()
                    {
                        PublicIP = receiver.PublicEndPoint != null ? receiver.PublicEndPoint.ToString().Split(':')[0] : string.Empty,
                        PublicPort = receiver.PublicEndPoint != null ? receiver.PublicEndPoint.ToString().Split(':')[1] : string.Empty,
                        LocalIP = receiver.LocalEndPoint != null ? receiver.LocalEndPoint.ToString().Split(':')[0] : string.Empty,
                        LocalPort = receiver.LocalEndPoint != null ? receiver.LocalEndPoint.ToString().Split(':')[1] : string.Empty,
                        LinkName = receiver.ID,
                        Token = BRIVERIA.Galteno.Signaling.Security.SignalingSecurity.ConvertToUNSecureString(receiver.Token),
                        SecretKey = BRIVERIA.Galteno.Signaling.Security.SignalingSecurity.ConvertToUNSecureString(receiver.SecretKey),
                        NatType = receiver.NatType,
                        NICount = receiver.NICount,
                        NIType = receiver.NIType,
                        Result = true
                    };
                    // Registered only now, after the response is built; the earlier Close has
                    // removed any entry with this key, so Add does not meet a duplicate.
                    _receiverList.Add(signalingRequest.RequestID, receiver);
                    return result;
                }
                else
                {
                    LogCritical("[Start] start receiver failed");
                    // Adds the Start flag to whatever flags Create left in reasonCollection; for
                    // example 0x02 already set plus Start 0x04 gives 0x06. The receiver is not
                    // registered.
                    reasonCollection.Fail |= (byte)ReceiverEnum.Fail.Start;
                    return new SignalingResponse()
                    {
                        Result = false,
                        FailReason = reasonCollection.Fail,
                        ExceptionReason = reasonCollection.Exception,
                        NatType = receiver.NatType,
                        NICount = receiver.NICount,
                        NIType = receiver.NIType
                    };
                }
            }
            else
            {
                // The failed receiver is dropped without being added; the NAT and interface fields
                // still report what Create managed to learn.
                LogCritical("[Start] create receiver failed");
                return new SignalingResponse()
                {
                    Result = false,
                    FailReason = reasonCollection.Fail,
                    ExceptionReason = reasonCollection.Exception,
                    NatType = receiver.NatType,
                    NICount = receiver.NICount,
                    NIType = receiver.NIType
                };
            }
        }

        /// <summary>
        /// An unknown ID is logged and treated as not connected.
        /// </summary>
        public bool IsConnected(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                return receiver.IsConnected;
            }
            LogCritical("[IsConnected] id does not exist in receiver list");
            return false;
        }

        /// <summary>
        /// Returns the receiver's socket only while it is connected; otherwise returns null and
        /// logs the cause.
        /// </summary>
        public Socket GetSocket(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                if (receiver.IsConnected)
                {
                    return receiver.Socket;
                }
                else
                {
                    LogCritical("[GetSocket] receiver is not connected");
                    return null;
                }
            }
            LogCritical("[GetSocket] id does not exist in receiver list");
            return null;
        }

        /// <summary>
        /// Uses the same lookup and connected check as GetSocket.
        /// </summary>
        public System.Net.IPEndPoint GetLocalEndPoint(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                if (receiver.IsConnected)
                {
                    return receiver.LocalEndPoint;
                }
                else
                {
                    LogCritical("[GetLocalEndPoint] receiver is not connected");
                    return null;
                }
            }
            LogCritical("[GetLocalEndPoint] id does not exist in receiver list");
            return null;
        }

        public System.Net.IPEndPoint GetClientLocalEndPoint(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                if (receiver.IsConnected)
                {
                    return receiver.ClientLocalEndPoint;
                }
                else
                {
                    LogCritical("[GetClientLocalEndPoint] receiver is not connected");
                    return null;
                }
            }
            LogCritical("[GetClientLocalEndPoint] id does not exist in receiver list");
            return null;
        }

        /// <summary>
        /// Follows the same rule as GetSocket, but the token comes back as a SecureString, unlike
        /// the plain text in Start's response.
        /// </summary>
        public SecureString GetToken(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                if (receiver.IsConnected)
                {
                    return receiver.Token;
                }
                else
                {
                    LogCritical("[GetToken] receiver is not connected");
                    return null;
                }
            }
            LogCritical("[GetToken] id does not exist in receiver list");
            return null;
        }

        public SecureString GetSecretKey(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                if (receiver.IsConnected)
                {
                    return receiver.SecretKey;
                }
                else
                {
                    LogCritical("[GetSecretKey] receiver is not connected");
                    return null;
                }
            }
            LogCritical("[GetSecretKey] id does not exist in receiver list");
            return null;
        }

        /// <summary>
        /// Asks a connected receiver to replace its token; nothing is returned, so callers read the
        /// new value with GetToken.
        /// </summary>
        public void UpdateToken(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                if (receiver.IsConnected)
                {
                    receiver.UpdateToken();
                }
                else
                {
                    LogCritical("[UpdateToken] receiver is not connected");
                }
            }
            else
            {
                LogCritical("[UpdateToken] id does not exist in receiver list");
            }
        }

        /// <summary>
        /// Same pattern as UpdateToken, for the secret key, which callers read back with
        /// GetSecretKey.
        /// </summary>
        public void UpdateSecretKey(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                if (receiver.IsConnected)
                {
                    receiver.UpdateSecretKey();
                }
                else
                {
                    LogCritical("[UpdateSecretKey] receiver is not connected");
                }
            }
            else
            {
                LogCritical("[UpdateSecretKey] id does not exist in receiver list");
            }
        }

        /// <summary>
        /// Forwards to the receiver only while it is connected; a missing or disconnected receiver
        /// is only logged.
        /// </summary>
        public void ResetExpiredTimer(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                if (receiver.IsConnected)
                {
                    receiver.ResetExpiredTimer();
                }
                else
                {
                    LogCritical("[ResetExpiredTimer] receiver is not connected");
                }
            }
            else
            {
                LogCritical("[ResetExpiredTimer] id does not exist in receiver list");
            }
        }

        /// <summary>
        /// Closes with the reason text "Close" and then removes the entry, so Start can reuse the
        /// ID.
        /// </summary>
        public void Close(string clientId)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                receiver.Close("Close");
                receiver = null;
                _receiverList.Remove(clientId);
            }
            else
            {
                LogCritical("[Close] id does not exist in receiver list");
            }
        }

        /// <summary>
        /// CallerMemberName fills memberName with the calling member's name unless one is passed;
        /// it is used only in the log line.
        /// </summary>
        public void CloseAll([CallerMemberName] string memberName = "")
        {
            LogCritical($"[CloseAll] member ({memberName}) calls this function");
            // Walks from the last index to the first through ElementAt; Clear then drops every
            // entry, whether or not a Close removed its own.
            for (int i = _receiverList.Count - 1; i >= 0; i--)
            {
                _receiverList.ElementAt(i).Value.Close("CloseAll");
            }
            _receiverList.Clear();
        }

        /// <summary>
        /// Attaches an extra FailClosed handler to one registered receiver. Removing it first keeps
        /// a repeated registration of the same delegate from firing twice. Returns false for a null
        /// handler or an unknown ID.
        /// </summary>
        public bool RegisterFailClosedHandler(string clientId, EventHandler<string> handler)
        {
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                if (handler != null)
                {
                    receiver.FailClosed -= handler;
                    receiver.FailClosed += handler;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            LogCritical("[RegisterFailClosedHandler] id does not exist in receiver list");
            return false;
        }

        /// <summary>
        /// Wired in Start to each receiver's FailClosed. The string argument is used as the table
        /// key, and the entry is removed without calling Close on the receiver; an ID not in the
        /// table is only logged.
        /// </summary>
        void ReceiverFailClosedHandler(object sender, string clientId)
        {
            LogDebug("[ReceiverFailClosedHandler] FailClosed event fired");
            SignalingReceiver receiver = null;
            if (_receiverList.TryGetValue(clientId, out receiver))
            {
                receiver = null;
                _receiverList.Remove(clientId);
            }
            else
            {
                LogDebug("[ReceiverFailClosedHandler] id does not exist in receiver list");
            }
        }
    }
}
