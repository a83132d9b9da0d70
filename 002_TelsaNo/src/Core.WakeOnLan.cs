/*
 * Implements the client side of remote wake, notification and relay features for the Core class.
 * The server-command methods share one pattern: check that _connector exists, set _cusid on it,
 * serialize a request to JSON bytes, send it with SendZACommand, and map the return code and
 * decoded response to a bool, int or object. WowConfig registers this machine for wake with a
 * one-time key held in _wpk and can pass that key to local adapter tools; WowWake asks the server
 * to wake another device, and WOWVerify reports recent wake events back. CheckConnectionAlive
 * stores the target in _targetDeviceInfo, which PlayVideo's exit handler and SendNotification
 * read, so it must succeed before them. GetWebSocketTicket produces the ticket that the two relay
 * factory methods consume.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Management;
using System.Security;
using System.Net.Http;
using ZACommandWrapper;
using ZACommandWrapper.Connectivity;
using ZACommandWrapper.Connectivity.Util;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Thinktecture.Relay.OnPremiseConnector;
using BRIVERIA.Galteno.Streaming;
using BRIVERIA.Galteno.Streaming.RPC;
using BRIVERIA.Galteno.Streaming.RPC.Message;
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.Diagnostics;

namespace BRIVERIA.Galteno
{
    partial class Core : GaltenoLog
    {
        /// <summary>
        /// Writes an HTML page holding a video element for the stream into the temp folder, starts
        /// a browser on that page, and tears streaming down when that browser process exits.
        /// Nothing here waits for the browser: all cleanup runs later in the Exited handler on a
        /// thread-pool thread, after this method has returned.
        /// </summary>
        private void PlayVideo(string serverAddr, string fileNameId, string taskId, int channelType)
        {
            string html = String.Format(@"<!DOCTYPE html>                                                                                                        
<html>                                                                                                                 
<body>                                                                                                                 
<h1>Video Streaming</h1>                                                                                               
<video width=""1280"" controls preload=""auto"">                                                                       
<source src=""https://{0}/Streaming/Play/{1}"" type=""video/mp4"" />                                                    
</video>                                                                                                               
</body>                                                                                                                
</html>", serverAddr, fileNameId);
            // GetTempPath returns a path ending in a directory separator, so plain concatenation
            // gives a valid file name. The browser arguments below rebuild the same name, so the
            // two must stay in step. Each call overwrites the page from the previous call.
            System.IO.File.WriteAllText(System.IO.Path.GetTempPath() + @"Player.html", html);

            var p = new Process();
            p.StartInfo.FileName = "chrome";
            // A dedicated user data directory under the temp folder gives the launched browser its
            // own profile, so the exit of this process marks the end of playback. The certificate
            // switch lets the page load the https stream even when the server certificate does not
            // validate. The page path is appended unquoted after the quoted directory.
            p.StartInfo.Arguments = "--ignore-certificate-errors --user-data-dir=\"" + System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Video") + "\" " + System.IO.Path.GetTempPath() + "Player.html";
            // Exited is raised only when EnableRaisingEvents is set before Start; without it the
            // cleanup below would never run.
            p.EnableRaisingEvents = true;
            p.Exited += new EventHandler(async (s, e) =>
            {
                LogDebug("[PlayVideo] Video exited event fired");
                // The handler is an async void lambda, so every exception must be caught inside
                // it; one that escaped would be raised on the thread pool rather than reaching any
                // caller.
                try
                {
                    // The local server is stopped and the field nulled first so no new requests
                    // are served while the existing ones are closed.
                    _localStreamingServer?.Stop();
                    _localStreamingServer = null;
                    // Walking from the last index down means a request that removes itself from
                    // _streamingReqs during ActiveClose does not shift the indexes still to be
                    // visited; Clear then drops whatever entries remain.
                    for (int x = _streamingReqs.Count - 1; x >= 0; x--)
                    {
                        _streamingReqs[x].ActiveClose("PlayVideo");
                    }
                    _streamingReqs.Clear();
                    var req = new StopStreamingRequest()
                    {
                        TaskId = taskId,
                        FileNameId = fileNameId,
                        ChannelType = channelType
                    };

                    // The stop request is addressed by the user and device ids in
                    // _targetDeviceInfo, which CheckConnectionAlive sets. If it is still null,
                    // this line throws and the catch only logs the exception. The request is
                    // packed with _cusid and _DeviceUUID.
                    await _connector.SendZACommand(ReqCommand.StopStreaming, _targetDeviceInfo.DeviceIdentity.UserId, _targetDeviceInfo.DeviceIdentity.DeviceId, StreamingRequest.Pack(req, _cusid, _DeviceUUID), "resvered", "resvered").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogDebug("[PlayVideo] Video exited event exception occurs: " + ex.ToString());
                }
            });

            p.Start();
        }

        /// <summary>
        /// Check target device state
        /// </summary>
        public async Task<bool> CheckConnectionAlive(string targetInfo)
        {
            // targetInfo must be a JSON DeviceInfo. The server is asked, by the target's link
            // name, whether that device is reachable. Returns false when there is no connector,
            // when the command fails, or when IsAlive is false. An exception is logged and
            // rethrown to the caller.
            try
            {
                if (_connector == null)
                {
                    LogCritical("Connector is null. Don't have a connection!, Please login.");
                    return false;
                }
                // The customer id is set on the shared connector before each command in this file
                // so the request goes out under the current _cusid.
                _connector.ZASetCusid(_cusid);
                DeviceInfo targetDeviceInfo = ZAJsonSerializer.DeserializeJSon<DeviceInfo>(targetInfo);
                CheckConnectionAliveRequest request = new CheckConnectionAliveRequest(targetDeviceInfo.LinkName);
                byte[] requestOut = ZAJsonSerializer.ToJSONbin<CheckConnectionAliveRequest>(request);
                // Server commands here are addressed to "ServerUUID"/"Server" rather than to a
                // device, and each passes the same two fixed trailing strings.
                var result = await _connector.SendZACommand(ReqCommand.CheckConnectionAlive, "ServerUUID", "Server", requestOut, "resvered", "resvered");
                if (result.ReturnCode == ProtocolErrorCode.Success)
                {
                    LogInfo("CheckAlive Command retstring = " + result.ResponseString);
                    CheckConnectionAliveResponse response = ZAJsonSerializer.DeserializeJSonbin<CheckConnectionAliveResponse>(result.DataContent);
                    LogCritical("CheckAlive isAlive = " + response.IsAlive);
                    if (!response.IsAlive)
                    {
                        LogCritical("CheckAlive SendZACommand failed : MQ not exists");
                        return false;
                    }
                    // The target is stored only after a positive answer, so a failed check leaves
                    // the previous _targetDeviceInfo in place for later calls.
                    _targetDeviceInfo = targetDeviceInfo;
                    return true;
                }
                else
                {
                    LogCritical("CheckAlive SendZACommand failed");
                    return false;
                }
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "Fatal exception occured");
                throw;
            }
        }

        /// <summary>
        /// Config WOW
        /// </summary>
        public void Setwkp(string wpk)
        {
            // Preloads the key that the next WowConfig call sends instead of generating one.
            // WowConfig clears _wpk on each path that returns, but not when it rethrows an
            // exception.
            _wpk = wpk;
        }

        /// <summary>
        /// Config WOW
        /// </summary>
        public async Task<bool> WowConfig(string uri, SleepMode mode = SleepMode.kSleepS0)
        {
            // Builds a request from the link name, the key in _wpk, a tick timestamp, the list of
            // wake-capable adapters, the notification URI and the sleep mode, and sends it to the
            // server. When the returned WOWCapability has the kWakeOnLanS3 bit, the same key and a
            // hash of link name and timestamp are handed to every supported adapter tool or RPC
            // agent in parallel. Returns true whenever the command succeeds, even if adapter setup
            // fails. RpcClient is declared here so the finally block further down can close it.
            IntPtr RpcClient = IntPtr.Zero;

            try
            {
                if (_connector == null)
                {
                    LogCritical("Connector is null. Don't have a connection!, Please login.");
                    _wpk = string.Empty;
                    return false;
                }
                // With none of the adapter flags and no AOAC support there is nothing to
                // configure, so the method returns false without contacting the server.
                if (!NetworkEventManager.Instance.SupportIntelWoW &&
                   !NetworkEventManager.Instance.SupportRtkWIFIWoW &&
                   !NetworkEventManager.Instance.SupportQualcommWoW &&
                   !NetworkEventManager.Instance.SupportRtkEthWoW &&
                   !PowerEventHandler.Instance.SupportAOAC
                   )
                {
                    LogCritical("There are not any NIC support WOW and AOAC!");
                    _wpk = string.Empty;
                    return false;
                }

                LogCritical($"current_wow_s3_enable = {current_wow_s3_enable}.");

                // An empty uri falls back to the last stored _wns_uri, and a non-empty one
                // replaces it. Calling with "" after an earlier call that passed a URI reuses that
                // earlier URI. When both are empty the request is still sent, with an empty URI,
                // after logging.
                if (uri == string.Empty)
                {
                    uri = _wns_uri;
                }

                if (uri != string.Empty)
                {
                    _wns_uri = uri;
                }
                if (uri == string.Empty)
                {
                    LogCritical("WNS URI is empty!");
                }

                _connector.ZASetCusid(_cusid);

                if (_wpk == string.Empty)
                {
                    // The generated key is the Base64 of a SHA-256 digest of a new GUID's UTF-16
                    // bytes. The 32-byte digest always gives a 44-character string ending in one
                    // '='.
                    using (SHA256 mySHA256 = SHA256.Create())
                    {
                        // Create a fingerprint for the source data
                        byte[] sourceBytes = Encoding.Unicode.GetBytes(Guid.NewGuid().ToString());
                        byte[] hashBytes = mySHA256.ComputeHash(sourceBytes);

                        // Base64 encode the value
                        _wpk = Convert.ToBase64String(hashBytes);
                    }
                }
                // The timestamp is the tick count of the current UTC time as a decimal string. The
                // same string is sent to the server and is also part of kap_auth below.
                DateTime now = DateTime.Now;
                now = now.ToUniversalTime();

                var timestamp = now.Ticks.ToString();

                LogCritical("WOWConfig SleepMode = " + mode.ToString());
                // Each adapter with wowCapability contributes "{deviceID, driverVersion}", and
                // entries are joined by ';'. Two adapters give "{A, 1.0};{B, 2.0}", and none gives
                // an empty string.
                var cardlist = "";
                foreach (NetworkAdapter nic in NetworkEventManager.Instance.nicList)
                {
                    if (nic.wowCapability == true)
                    {
                        if (cardlist != "")
                        {
                            cardlist = cardlist + ";" + "{" + nic.deviceID + ", " + nic.driverVersion + "}";
                        }
                        else
                        {
                            cardlist = "{" + nic.deviceID + ", " + nic.driverVersion + "}";
                        }
                    }
                }
                LogInfo("WOWConfig cardlist = " + cardlist);
                byte[] requestOut = ZAJsonSerializer.ToJSONbin<WOWConfigRequest>(new WOWConfigRequest(LinkName, _wpk, timestamp, cardlist, uri, mode));
                var result = await _connector.SendZACommand(ReqCommand.WOWConfig, "ServerUUID", "Server", requestOut, "resvered", "resvered");
                if (result.ReturnCode == ProtocolErrorCode.Success)
                {
                    LogInfo("WOWConfig Command retstring = " + result.ResponseString);
                    WOWConfigResponse response = ZAJsonSerializer.DeserializeJSonbin<WOWConfigResponse>(result.DataContent);
                    LogCritical("WOWConfigResponse = " + response.result.ToString() + ", WOWCapability = " + response.WOWCapability.ToString());

                    // WOWCapability is a bit mask. Local adapter setup runs only when the
                    // kWakeOnLanS3 bit is set; otherwise the method still returns true after
                    // clearing the key.
                    if ((response.WOWCapability & (uint)WakeOnLinkSetting.kWakeOnLanS3) > 0)
                    {
                        LogCritical("WakeOnLanS3 is accepted.");
                        try
                        {
                            string toolName_intel = "BriveriaLinkIntelWiFiConf.exe";
                            string toolName_qualcomm = "BriveriaLinkQualcommWiFiConf.exe";
                            // new Uri throws on a relative or malformed current_serverURL. The
                            // inner catch logs that, skips adapter setup and the method still
                            // returns true.
                            string serverAddress = new Uri(current_serverURL).Host;
                            // kap_hash is Base64 of SHA-256 over the ASCII bytes of LinkName + "_"
                            // + timestamp. Encoding.ASCII turns any non-ASCII character in the
                            // link name into '?' before hashing.
                            string kap_auth = LinkName + "_" + timestamp;
                            byte[] targetbyte;
                            using (SHA256 mySHA256 = SHA256.Create())
                            {
                                // Create a fingerprint for the source data
                                targetbyte = mySHA256.ComputeHash(Encoding.ASCII.GetBytes(kap_auth));
                            }

                            string kap_hash = Convert.ToBase64String(targetbyte);

                            // One RPC client is opened when either of the two RPC-based flags is
                            // set, and both of those tasks share it. It stays open until the
                            // finally block after the waits.
                            if (NetworkEventManager.Instance.SupportRtkEthWoW || NetworkEventManager.Instance.SupportRtkWIFIWoW)
                            {
                                RpcClient = InitializeFunc();
                            }

                            Task Intel_Task = null;
                            if (NetworkEventManager.Instance.SupportIntelWoW)
                            {
                                LogInfo("SupportIntelWoW");
                                // Runs the tool hidden from the application directory with "server
                                // key hash" as space-separated arguments, and blocks its
                                // thread-pool thread until the tool exits. Only the exit code is
                                // logged, as eight hex digits; a nonzero code does not change the
                                // method's result.
                                Intel_Task = Task.Run(() =>
                                {
                                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                                    startInfo.CreateNoWindow = true;
                                    startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                                    startInfo.UseShellExecute = false;
                                    startInfo.FileName = toolName_intel;
                                    startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                                    startInfo.Arguments = serverAddress + " " + _wpk + " " + kap_hash;
                                    var proc = Process.Start(startInfo);
                                    proc.WaitForExit();
                                    LogInfo(toolName_intel + " = 0x" + proc.ExitCode.ToString("X8"));
                                });
                            }

                            Task Qualcomm_Task = null;
                            if (NetworkEventManager.Instance.SupportQualcommWoW)
                            {
                                LogCritical("SupportQualcommWoW");
                                LogInfo($"Set bQualcommWowWorkaroundEnable = true");
                                // The workaround flag on PowerEventHandler is set true in this
                                // branch and false in the else branch. Each accepted S3
                                // configuration therefore rewrites it.
                                PowerEventHandler.Instance.bQualcommWowWorkaroundEnable = true;

                                // Same launch as the task above, with a different tool file name
                                // and the same arguments.
                                Qualcomm_Task = Task.Run(() =>
                                {
                                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                                    startInfo.CreateNoWindow = true;
                                    startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                                    startInfo.UseShellExecute = false;
                                    startInfo.FileName = toolName_qualcomm;
                                    startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                                    startInfo.Arguments = serverAddress + " " + _wpk + " " + kap_hash;
                                    var proc = Process.Start(startInfo);
                                    proc.WaitForExit();
                                    LogInfo(toolName_qualcomm + " = 0x" + proc.ExitCode.ToString("X8"));
                                });
                            }
                            else
                            {
                                LogInfo($"Set bQualcommWowWorkaroundEnable = false");
                                PowerEventHandler.Instance.bQualcommWowWorkaroundEnable = false;
                            }


                            Task RtkETH_Task = null;
                            if (NetworkEventManager.Instance.SupportRtkEthWoW)
                            {
                                LogCritical("SupportRtkEthWoW");

                                // The RPC-based branches send the same space-separated argument
                                // string to the agent instead of putting it on a command line.
                                var rtktool_arg = serverAddress + " " + _wpk + " " + kap_hash;
                                RtkETH_Task = Task.Run(() =>
                                {
                                    byte[] arg = Encoding.Unicode.GetBytes(rtktool_arg);
                                    if (RpcClient != IntPtr.Zero)
                                    {
                                        if (arg != null)
                                        {
                                            // The payload is a 4-byte length prefix in the
                                            // machine's byte order, followed by the UTF-16
                                            // argument bytes. A 10-character argument gives 20
                                            // bytes and a 24-byte buffer whose first four bytes
                                            // encode 20. The buffer is pinned so the native call
                                            // gets a stable address, and the handle is freed once
                                            // the call returns.
                                            byte[] tmp = new byte[arg.Length + 4];
                                            if (tmp != null)
                                            {
                                                BitConverter.GetBytes(arg.Length).CopyTo(tmp, 0);
                                                arg.CopyTo(tmp, 4);
                                                GCHandle propertyHandle = GCHandle.Alloc(tmp, GCHandleType.Pinned);
                                                IntPtr tbuf = propertyHandle.AddrOfPinnedObject();
                                                uint tresult = 0;
                                                // The behaviour code chosen from D0i3Behavior tells
                                                // the agent which kind of configuration the buffer
                                                // carries.
                                                RpcGaltenoAgentRequest(RpcClient, (int)D0i3Behavior.kRtkEthConf, tmp.Length, tbuf, ref tresult);
                                                propertyHandle.Free();
                                                tbuf = IntPtr.Zero;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        LogInfo("RpcClient == IntPtr.Zero");
                                    }
                                });
                            }

                            Task RtkWIFI_Task = null;
                            if (NetworkEventManager.Instance.SupportRtkWIFIWoW)
                            {
                                LogCritical("SupportRtkWIFIWoW");

                                var rtktool_arg = serverAddress + " " + _wpk + " " + kap_hash;
                                RtkWIFI_Task = Task.Run(() =>
                                {
                                    byte[] arg = Encoding.Unicode.GetBytes(rtktool_arg);
                                    if (RpcClient != IntPtr.Zero)
                                    {
                                        if (arg != null)
                                        {
                                            byte[] tmp = new byte[arg.Length + 4];
                                            if (tmp != null)
                                            {
                                                BitConverter.GetBytes(arg.Length).CopyTo(tmp, 0);
                                                arg.CopyTo(tmp, 4);
                                                GCHandle propertyHandle = GCHandle.Alloc(tmp, GCHandleType.Pinned);
                                                IntPtr tbuf = propertyHandle.AddrOfPinnedObject();
                                                uint tresult = 0;
                                                // Same framing as the task above; only the behaviour
                                                // code differs.
                                                RpcGaltenoAgentRequest(RpcClient, (int)D0i3Behavior.kRtkWiFiConf, tmp.Length, tbuf, ref tresult);
                                                propertyHandle.Free();
                                                tbuf = IntPtr.Zero;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        LogInfo("RpcClient == IntPtr.Zero");
                                    }
                                });
                            }

                            // Waits for every task that was started, and the null-conditional
                            // calls skip any task that was never created. Wait wraps a task's
                            // exception in AggregateException, which the catch below logs.
                            if (NetworkEventManager.Instance.SupportIntelWoW)
                            {
                                Intel_Task?.Wait();
                            }
                            if (NetworkEventManager.Instance.SupportQualcommWoW)
                            {
                                Qualcomm_Task?.Wait();
                            }
                            if (NetworkEventManager.Instance.SupportRtkEthWoW)
                            {
                                RtkETH_Task?.Wait();
                            }
                            if (NetworkEventManager.Instance.SupportRtkWIFIWoW)
                            {
                                RtkWIFI_Task?.Wait();
                            }
                        }
                        catch (Exception e)
                        {
                            LogFatalCritical(e, "Fatal exception occured");
                        }
                        finally
                        {
                            // Runs after the waits or after an exception, so the RPC client is
                            // closed on both paths. Resetting the handle to zero keeps it from
                            // being closed twice.
                            if (RpcClient != IntPtr.Zero)
                            {
                                CloseRpcFunc(RpcClient);
                                RpcClient = IntPtr.Zero;
                            }
                        }
                    }
                    // The key is single-use: it is cleared after the attempt, so the next call
                    // generates a fresh one unless Setwkp is called first.
                    _wpk = string.Empty;
                    return true;
                }
                else
                {
                    LogCritical("WOWConfig SendZACommand failed");
                    _wpk = string.Empty;
                    return false;
                }
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "WOWConfig: Fatal exception occured");
                throw;
            }
        }

        /// <summary>
        /// WOW Wake
        /// </summary>
        public async Task<bool> WowWake(string targetInfo)
        {
            // targetInfo must be a JSON DeviceInfo. The server is asked to wake the device with
            // that link name, and a new lower-case GUID identifies the request. Returns true when
            // the command succeeds whatever response.result holds, since that value is only
            // logged. Unlike CheckConnectionAlive, this does not store the target.
            try
            {
                if (_connector == null)
                {
                    LogCritical("Connector is null. Don't have a connection!, Please login.");
                    return false;
                }
                _connector.ZASetCusid(_cusid);
                DeviceInfo targetDeviceInfo = ZAJsonSerializer.DeserializeJSon<DeviceInfo>(targetInfo);

                string linkname = targetDeviceInfo.LinkName;
                var wow_unique_id = Guid.NewGuid().ToString().ToLower();
                byte[] requestOut = ZAJsonSerializer.ToJSONbin<WOWWakeRequest>(new WOWWakeRequest(linkname, wow_unique_id));
                var result = await _connector.SendZACommand(ReqCommand.WOWWake, "ServerUUID", "Server", requestOut, "resvered", "resvered");
                if (result.ReturnCode == ProtocolErrorCode.Success)
                {
                    LogInfo("WOWWake Command retstring = " + result.ResponseString);
                    WOWWakeResponse response = ZAJsonSerializer.DeserializeJSonbin<WOWWakeResponse>(result.DataContent);
                    LogCritical("WOWWakeResponse = " + response.result.ToString());
                    return true;
                }
                else
                {
                    LogCritical("WOWWake SendZACommand failed");
                    return false;
                }
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "WOWWake: Fatal exception occured");
                throw;
            }
        }

        /// <summary>
        /// Verify WOW
        /// </summary>
        public async Task<int> WOWVerify(string record = "")
        {
            // current_linkName supplies this machine's link name for the overload below.
            return await WOWVerify(current_linkName, record);
        }

        /// <summary>
        /// Verify WOW
        /// </summary>
        public async Task<int> WOWVerify(string linkname, string record = "")
        {
            // Collects recent wake event records and reports them to the server. Returns 1 when
            // the server answers kOK, 0 for any other result, -1 when there is no connector and -2
            // when the command fails. A non-empty record is the only candidate; otherwise
            // candidates are read from a JSON-lines file under local app data, which is deleted
            // after reading. Errors while gathering fall back to sending an empty array.
            try
            {
                string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Packages", "B9ECED6F.ASUSPCAssistant_qmba6cd70vzyy", "LocalState", "wow_event.json");
                List<string> rec_list = new List<string>();
                string record_string = "[]";
                try
                {
                    if (!string.IsNullOrEmpty(record))
                    {
                        try
                        {
                            // All nine properties must be present: for a missing one Property
                            // returns null, the cast throws, and the record drops to the catch. It
                            // is kept when wns_timestamp, parsed by Convert.ToDateTime, is under
                            // 60 seconds before DateTime.UtcNow. A 45-second-old record is kept
                            // and a 61-second-old one is not; a future time gives a negative
                            // difference and is kept.
                            JObject ar = JObject.Parse(record);
                            string cmd = ((JValue)ar.Property("command").Value).ToString();
                            string ar_linkname = ((JValue)ar.Property("caller_linkid").Value).ToString();
                            string group_id = ((JValue)ar.Property("group_id").Value).ToString();
                            string wnstimestamp = ((JValue)ar.Property("wns_timestamp").Value).ToString();
                            string timestamp = ((JValue)ar.Property("event_arrived_timestamp").Value).ToString();
                            string is_valid_time_interval = ((JValue)ar.Property("is_valid_time_interval").Value).ToString();
                            string is_sleep = ((JValue)ar.Property("is_sleep").Value).ToString();
                            string sent_toast = ((JValue)ar.Property("sent_toast").Value).ToString();
                            string is_modern_standby = ((JValue)ar.Property("is_modern_standby").Value).ToString();

                            DateTime time = Convert.ToDateTime(wnstimestamp);
                            if ((DateTime.UtcNow - time).TotalSeconds < 60)
                            {
                                rec_list.Add(record);
                            }
                        }
                        catch (Exception e)
                        {
                            LogFatalCritical(e, "WOWVerify: Fatal exception occured");
                        }

                        // A rejected or malformed record still leads to sending the empty array
                        // "[]".
                        record_string = JsonConvert.SerializeObject(rec_list);
                        LogCritical("WOWVerify S0 record=" + record_string);
                    }
                    else
                    if (File.Exists(path))
                    {
                        // Each line of the file must be one complete JSON record.
                        string[] records = System.IO.File.ReadAllLines(path);

                        string tarPath = path + ".debug";
                        // m_dbg_wow_resume controls a debug copy at path + ".debug": "1" replaces
                        // it with a copy of the current file, "0" deletes it, and any other value
                        // leaves it untouched. The copy has to be made before the original is
                        // deleted below.
                        if (m_dbg_wow_resume == "1")
                        {
                            try
                            {
                                File.Delete(tarPath);
                                File.Copy(path, tarPath);
                            }
                            catch (Exception e)
                            {
                                LogFatalCritical(e, "WOWVerify(dbg): Fatal exception occured");
                            }
                        }
                        if (m_dbg_wow_resume == "0")
                        {
                            try
                            {
                                File.Delete(tarPath);
                            }
                            catch (Exception e)
                            {
                                LogFatalCritical(e, "WOWVerify(dbg): Fatal exception occured");
                            }
                        }

                        try
                        {
                            // Deleting the file consumes its records. A failed delete is only
                            // logged, and the lines already read are still processed.
                            File.Delete(path);
                        }
                        catch (Exception e)
                        {
                            LogFatalCritical(e, "WOWVerify(dbg): Fatal exception occured");
                        }

                        foreach (string rec in records)
                        {
                            try
                            {
                                JObject ar = JObject.Parse(rec);
                                string cmd = ((JValue)ar.Property("command").Value).ToString();
                                string ar_linkname = ((JValue)ar.Property("caller_linkid").Value).ToString();
                                string group_id = ((JValue)ar.Property("group_id").Value).ToString();
                                string wnstimestamp = ((JValue)ar.Property("wns_timestamp").Value).ToString();
                                string timestamp = ((JValue)ar.Property("event_arrived_timestamp").Value).ToString();
                                string is_valid_time_interval = ((JValue)ar.Property("is_valid_time_interval").Value).ToString();
                                string is_sleep = ((JValue)ar.Property("is_sleep").Value).ToString();
                                string sent_toast = ((JValue)ar.Property("sent_toast").Value).ToString();
                                string is_modern_standby = ((JValue)ar.Property("is_modern_standby").Value).ToString();
                                DateTime wns_time = Convert.ToDateTime(wnstimestamp);
                                DateTime utcnow = DateTime.UtcNow;
                                // File records are kept only when sent_toast is "1" and
                                // wns_timestamp is under 60 seconds old, using the same comparison
                                // as the single-record path. A malformed line is logged and
                                // skipped without affecting the other lines.
                                if (sent_toast == "1")
                                {
                                    if ((utcnow - wns_time).TotalSeconds < 60)
                                    {
                                        rec_list.Add(rec);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                LogFatal(e, "WOWVerify: Fatal exception occured");
                            }
                        }
                        record_string = JsonConvert.SerializeObject(rec_list);
                        LogInfo("WOWVerify AOAC record=" + record_string);
                    }
                }
                catch (Exception e)
                {
                    LogFatalCritical(e, "WOWVerify: Fatal exception occured");
                    record_string = "[]";
                }

                // This check runs only after the file has been read and deleted.
                if (_connector == null)
                {
                    LogCritical("Connector is null. Don't have a connection!, Please login.");
                    return -1;
                }
                _connector.ZASetCusid(_cusid);

                // The JSON array of record strings is sent as Base64 of its UTF-8 bytes. An empty
                // list serializes to "[]", which encodes to "W10=".
                byte[] requestOut = ZAJsonSerializer.ToJSONbin<WOWVerifyRequest>(new WOWVerifyRequest(linkname, Convert.ToBase64String(Encoding.UTF8.GetBytes(record_string))));
                var result = await _connector.SendZACommand(ReqCommand.WOWVerify, "ServerUUID", "Server", requestOut, "resvered", "resvered");
                if (result.ReturnCode == ProtocolErrorCode.Success)
                {
                    LogInfo("WOWVerify Command retstring = " + result.ResponseString);
                    WOWVerifyResponse response = ZAJsonSerializer.DeserializeJSonbin<WOWVerifyResponse>(result.DataContent);
                    LogCritical("WOWVerifyResponse = " + response.result.ToString());

                    if (response.result == ZaResult.kOK)
                        return 1;
                    else
                        return 0;
                }
                else
                {
                    LogCritical("WOWVerify SendZACommand failed");
                    return -2;
                }
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "WOWVerify: Fatal exception occured");
                throw;
            }
        }

        /// <summary>
        /// Send Notification
        /// </summary>
        public async Task<bool> SendNotification(string JSParameter)
        {
            // Sends JSParameter as the body of a ToastV1 notification, under the fixed title given
            // here, to the device in _targetDeviceInfo. CheckConnectionAlive must have stored a
            // target first; otherwise reading LinkName throws and the exception is logged and
            // rethrown. Returns true only when the command succeeds and the response Result is Ok.
            try
            {
                if (_connector == null)
                {
                    LogCritical("Connector is null. Don't have a connection!, Please login.");
                    return false;
                }
                _connector.ZASetCusid(_cusid);
                byte[] requestOut = ZAJsonSerializer.ToJSONbin<NotificationRequest>(new NotificationRequest(_targetDeviceInfo.LinkName, "ABC title", JSParameter, NotificationType.ToastV1));
                var result = await _connector.SendZACommand(ReqCommand.SendNotification, "ServerUUID", "Server", requestOut, "resvered", "resvered");
                if (result.ReturnCode == ProtocolErrorCode.Success)
                {
                    LogInfo("SendNotification Command retstring = " + result.ResponseString);
                    NotificationResponse response = ZAJsonSerializer.DeserializeJSonbin<NotificationResponse>(result.DataContent);
                    LogCritical("SendNotification Result = " + response.Result.ToString());
                    if (response.Result != NotificationResult.Ok)
                    {
                        LogInfo("SendNotification failed");
                        return false;
                    }
                    return true;
                }
                else
                {
                    LogInfo("SendNotification failed");
                    return false;
                }
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "Fatal exception occured");
                throw;
            }
        }

        /// <summary>
        /// Starts RunAsToastNotifierTool on a thread-pool task and does not await it, so true means
        /// only that a non-empty parameter was handed off. Failures inside the tool run are not
        /// seen here, and the catch covers only starting the task. A null or empty parameter
        /// returns false. The method has no await, so it completes synchronously.
        /// </summary>
        public async Task<bool> SendNotificationForUWP(string jsonParameter)
        {
            bool result = false;
            try
            {
                if (!string.IsNullOrEmpty(jsonParameter))
                {
                    Task.Run(() =>
                    {
                        Core.Instance.RunAsToastNotifierTool(jsonParameter);
                    });
                    result = true;
                }
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "Fatal exception occured");
                throw;
            }
            return result;
        }

        /// <summary>
        /// Returns the stored paired_with_code without contacting the server, and logs it first.
        /// </summary>
        public string GetLoginStatus()
        {
            LogInfo("GetLoginStatus paired_with_code: " + paired_with_code);
            return paired_with_code;
        }

        /// <summary>
        /// Passes genCode to the connector's PairNewDevice and returns the code it gives back, or
        /// an empty string when there is no connector. The log records only whether a code was
        /// received, never the code itself.
        /// </summary>
        public string PairNewDeviceCommand(bool genCode)
        {
            try
            {
                if (_connector == null)
                {
                    LogCritical("Connector is null. Don't have a connection!, Please login.");
                    return string.Empty;
                }
                string vCode = _connector.PairNewDevice(genCode);
                LogDebug("PairNewDeviceCommand to get vCode: " + (string.IsNullOrEmpty(vCode) ? "empty" : "received"));
                return vCode;
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "Fatal exception occured");
                throw;
            }
        }

        /// <summary>
        /// Hands the code to the connector without logging its value. When there is no connector it
        /// logs and returns without doing anything else.
        /// </summary>
        public void SetVcodeCommand(string code)
        {
            try
            {
                if (_connector == null)
                {
                    LogCritical("Connector is null. Don't have a connection!, Please login.");
                    return;
                }
                LogDebug("SetVcodeCommand to set vCode");
                _connector.SetVcode(code);

            }
            catch (Exception e)
            {
                LogFatalCritical(e, "Fatal exception occured");
                throw;
            }
        }

        /// <summary>
        /// Gets a ticket in two stages. First the CreateWebSocket command returns a ticket plus
        /// extension data. Then ZaCmdFunc with kCreateKnock and za_cpp_target turns that extension
        /// data into JSON carrying return_code, http_status_reason and ticketcode. Any failed stage
        /// returns null; success pairs response.Ticket with ticketcode.
        /// </summary>
        public async Task<WebSocketTicket> GetWebSocketTicket()
        {
            try
            {
                if (_connector == null)
                {
                    LogWarning("Connector is null. Don't have a connection!, Please login.");
                    return null;
                }

                _connector.ZASetCusid(_cusid);

                byte[] requestOut = ZAJsonSerializer.ToJSONbin<WebSocketRequest>(new WebSocketRequest(string.Empty));
                var result = await _connector.SendZACommand(ReqCommand.CreateWebSocket, "ServerUUID", "Server", requestOut, "resvered", "resvered");
                LogCritical("ZA command [CreateWebSocket] - Return string [" + result.ResponseString + "]");
                if (result.ReturnCode != ProtocolErrorCode.Success)
                {
                    LogInfo("ZA command [CreateWebSocket] failed.");
                    return null;
                }

                // create ticket
                WebSocketResponse response = ZAJsonSerializer.DeserializeJSonbin<WebSocketResponse>(result.DataContent);
                LogInfo("ZA command [CreateWebSocket] - Result [" + response.result.ToString() + "]");
                if (response.result != ZaResult.kOK)
                {
                    LogInfo("ZA command [CreateWebSocket] failed.");
                    return null;
                }

                // Get ticket code
                string extension_data = ZaCmdFunc((int)CmdFunc.kCreateKnock, za_cpp_target, response.ExtensionData);
                if (extension_data == null)
                {
                    LogDebug("ZA command [CreateWebSocket] - Extension data is empty.");
                    return null;
                }

                // Parse result for response
                JObject obj = JObject.Parse(extension_data);
                // The JObject indexer returns null for an absent key, so ToString throws here; the
                // outer catch logs that and rethrows. Only a return_code of exactly "0" counts as
                // success.
                string http_status_reason = obj["http_status_reason"].ToString();
                string return_code = obj["return_code"].ToString();
                LogDebug("Return Code [" + return_code + "], Reason [" + http_status_reason + "]");
                if (return_code != "0")
                {
                    LogDebug("ZA command [CreateWebSocket] - Cannot get ticket code.");
                    return null;
                }
                string code = obj["ticketcode"].ToString();

                return new WebSocketTicket(response.Ticket, code);
            }
            catch (Exception e)
            {
                LogFatal(e, "CreateWebSocket: Fatal exception occured");
                throw;
            }
        }

        public async Task<WebSocketRelayConnector> CreateRdpRelayConnector(WebSocketTicket wsTicket, string target, int rdpRole)
        {
            try
            {
                // Opens a new relay to current_serverURL, identifying this machine as _cusid + "_"
                // + _DeviceUUID and presenting the ticket and code from GetWebSocketTicket.
                // wsTicket must not be null, since its members are read before the call. A null
                // target is sent as "". The connector is returned only when the connect call
                // succeeds and IsReady is true, otherwise null.
                WebSocketRelayConnector ws = new WebSocketRelayConnector();

                if (await ws.CreateRdpRelayConnectionAsync(current_serverURL, _cusid + "_" + _DeviceUUID, wsTicket.Ticket, wsTicket.Code, target ?? "", rdpRole) && ws.IsReady)
                {
                    return ws;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "CreateWebSocket: Fatal exception occured");
                throw;
            }
        }

        public async Task<WebSocketRelayConnector> CreateRelayConnector(WebSocketTicket wsTicket, string target, int role, string subProtocol, string command)
        {
            try
            {
                // Works like the RDP variant above, but the general connect call also takes a
                // role, a subprotocol and a command. A null wsTicket throws here, and the catch
                // logs and rethrows it.
                WebSocketRelayConnector ws = new WebSocketRelayConnector();

                if (await ws.CreateRelayConnectionAsync(current_serverURL, _cusid + "_" + _DeviceUUID, wsTicket.Ticket, wsTicket.Code, target ?? "", role, subProtocol, command) && ws.IsReady)
                {
                    return ws;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "CreateRelayConnector: Fatal exception occured");
                throw;
            }
        }

    }
}
