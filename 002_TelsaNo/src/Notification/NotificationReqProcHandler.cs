/*
 * Handles a request delivered in-process by the relay's on-premise connector by buffering its body
 * and forwarding it as a notification. An empty body gets a 200 with a fixed test text; otherwise
 * the bytes are logged as UTF-8 and passed to Core.Instance.SendNotificationAsync on a thread-pool
 * task, and the caller receives 200 with an empty body. Any exception is logged and answered with
 * 417 Expectation Failed.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

using BRIVERIA.Galteno;
using BRIVERIA.Galteno.Common;
using Newtonsoft.Json;
namespace BRIVERIA.Galteno.Notification
{
    public class NotificationReqProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            LogDebug("[ProcessRequest] NotificationReqProcHandler Start ----->");
            try
            {
                HttpResponseMessage httpResp = new HttpResponseMessage();
                MemoryStream stream = null;
                using(MemoryStream reqStream = new MemoryStream())
                {
                    await request.Stream.CopyToAsync(reqStream);
                    // An empty body is answered with a fixed text as a probe reply instead of
                    // being forwarded.
                    if (reqStream.Length == 0)
                    {
                        response.StatusCode = HttpStatusCode.OK;
                        response.Stream = new MemoryStream(Encoding.UTF8.GetBytes("Test InProcHandler [NotificationReqProcHandler]"));
                        return;
                    }

                    // DoActionForResult always yields null, so the ?? supplies an empty array and
                    // the reply body is empty.
                    stream = new MemoryStream(await DoActionForResult(reqStream.ToArray(), ctx) ?? new byte[0]);
                }
                response.StatusCode = HttpStatusCode.OK;
                response.Stream = stream;
            }
            catch(Exception e)
            {
                LogError("[ProcessRequest] NotificationReqProcHandler Exception : " + e.ToString());
                response.StatusCode = HttpStatusCode.ExpectationFailed;
            }
            LogDebug("[ProcessRequest] NotificationReqProcHandler End <-----");
        }

        private async Task<byte[]> DoActionForResult(byte[] reqData, OnPremiseTargetRequestContext ctx)
        {
            return await Task.Run(() => {

                // Left empty when there are no bytes; used only in the log line below.
                String dataStr = "";
                if(reqData.Length != 0)
                {
                    dataStr = Encoding.UTF8.GetString(reqData);
                }

                LogDebug("[DoActionForResult] Get NotificationReqProcHandler: " + dataStr);
                Core.Instance.SendNotificationAsync("SendNotification", reqData);

                return default(byte[]);
                
            });
        }
    }
}
