/*
 * Handles one signaling request relayed to this machine in-process. It reads and deserializes the
 * request body, then either starts a session for a SETUP command or refreshes the credentials of
 * an existing session, and writes a serialized reply. Session state is held by the shared
 * SignalingReceiverManager singleton, which the non-SETUP path addresses by RequestID. Every
 * outcome, including an exception, is returned with HTTP 200 and an octet-stream body whose Result
 * field tells success from failure.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Threading;


using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.Signaling
{
    /// <summary>
    /// Inherits GaltenoLog for the LogCritical calls and plugs into the relay connector as an
    /// in-process handler for incoming requests.
    /// </summary>
    internal class SignalingProcHandler : GaltenoLog, Thinktecture.Relay.OnPremiseConnector.IOnPremiseInProcHandler
    {

        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            byte[] jsonBinResponse = null;
            ZACommandWrapper.Connectivity.SignalingRequest signalingRequest = null;
            SignalingReceiverManager manager = SignalingReceiverManager.Instance;
            try
            {
                // The whole body is buffered into one array sized from the stream length, because
                // the deserializer takes a complete byte array.
                byte[] jsonBinRequest = new byte[request.Stream.Length];
                await request.Stream.ReadAsync(jsonBinRequest, 0, (int)request.Stream.Length).ConfigureAwait(false);

                signalingRequest = ZACommandWrapper.Connectivity.ZAJsonSerializer.DeserializeJSonbin<ZACommandWrapper.Connectivity.SignalingRequest>(jsonBinRequest);
                LogCritical(string.Format(@"[ProcessRequest] request cmd : {0}", signalingRequest.RequestCmd));

                if (signalingRequest.RequestCmd == ZACommandWrapper.Connectivity.SignalingReqCmd.SETUP)
                {
                    LogCritical("[ProcessRequest] remote public ip : " + signalingRequest.PublicIP + ", public port : " + signalingRequest.PublicPort + ", local ip : " + signalingRequest.LocalIP + ", local port : " + signalingRequest.LocalPort);


                    // Port "3478" is the standard STUN port; the STUN server and link name come
                    // from Core's current state, and the manager's response becomes the reply.
                    ZACommandWrapper.Connectivity.SignalingResponse localResponse = await manager.Start(Core.Instance.current_stunserver, "3478", signalingRequest, Core.Instance.LinkName).ConfigureAwait(false);
                    jsonBinResponse = ZACommandWrapper.Connectivity.ZAJsonSerializer.ToJSONbin(localResponse);

                    // Recording the signaling info runs on a discarded task so it does not delay
                    // the reply; its failures are not observed here and never reach the catch
                    // below.
                    _ = Task.Run(async () =>
                    {
                        ZACommandWrapper.Connectivity.SignalingInfo signaling = new ZACommandWrapper.Connectivity.SignalingInfo();
                        signaling.RecordID = signalingRequest.RecordID;
                        signaling.Recorder = ZACommandWrapper.Connectivity.Recorder.CLIENT;
                        var jsonbinSignalingInfo = ZACommandWrapper.Connectivity.ZAJsonSerializer.ToJSONbin(signaling);
                        await Core.Instance.RecordSignalingInfo(jsonbinSignalingInfo).ConfigureAwait(false);
                    });

                }
                else
                {
                    // The Get calls come after these updates and the timer reset, so the reply
                    // carries whatever values the updates left for this RequestID.
                    manager.UpdateSecretKey(signalingRequest.RequestID);
                    manager.UpdateToken(signalingRequest.RequestID);
                    manager.ResetExpiredTimer(signalingRequest.RequestID);

                    ZACommandWrapper.Connectivity.SignalingResponse userResponse = new ZACommandWrapper.Connectivity.SignalingResponse()
                    {
                        Token = BRIVERIA.Galteno.Signaling.Security.SignalingSecurity.ConvertToUNSecureString(manager.GetToken(signalingRequest.RequestID)),
                        SecretKey = BRIVERIA.Galteno.Signaling.Security.SignalingSecurity.ConvertToUNSecureString(manager.GetSecretKey(signalingRequest.RequestID)),
                        Result = true,
                    };
                    jsonBinResponse = ZACommandWrapper.Connectivity.ZAJsonSerializer.ToJSONbin(userResponse);
                }
    
            }
            catch (Exception ex)
            {
                // A failure anywhere above, deserialization included, becomes a Result=false reply
                // carrying the exception text instead of an HTTP error status.
                LogCritical("[ProcessRequest] Exception", ex);
                ZACommandWrapper.Connectivity.SignalingResponse failResponse
                    = new ZACommandWrapper.Connectivity.SignalingResponse()
                    {
                        Result = false,
                        FailReason = ZACommandWrapper.Connectivity.Fail.EXCEPTION,
                        ExceptionReason = ex.ToString(),
                    };
                jsonBinResponse = ZACommandWrapper.Connectivity.ZAJsonSerializer.ToJSONbin(failResponse);
            }
            finally
            {
                // The finally fills the response on every path with status 200, and the
                // connector's header dictionary is built from the response and content headers,
                // with multi-valued headers joined by spaces.
                var responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                responseMessage.Content = new ByteArrayContent(jsonBinResponse);
                responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                response.StatusCode = responseMessage.StatusCode;
                response.HttpHeaders = responseMessage.Headers
                   .Union(responseMessage.Content.Headers)
                   .ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                response.Stream = await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false);
            }

        }
    }
}
