using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using ZACommandWrapper;
using ZACommandWrapper.Connectivity;
using ZACommandWrapper.Connectivity.Util;
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Net.NetworkInformation;
using BRIVERIA.Galteno.RemoteDesktop;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http.SelfHost;
using System.Security.Policy;
using BRIVERIA.Galteno.Streaming.RPC;
using BRIVERIA.Galteno.Streaming.RPC.Message;
using BRIVERIA.Galteno.Streaming;

namespace BRIVERIA.Galteno
{
    internal partial class Core : GaltenoLog
    {
        private static object _WowLogLocker = new object();

        public bool WowDisable()
        {
            try
            {
                IntPtr RpcClient = IntPtr.Zero;

                try
                {
                    string toolName_intel = "BriveriaLinkIntelWiFiConf.exe";
                    string toolName_qualcomm = "BriveriaLinkQualcommWiFiConf.exe";
                    string toolName_rtkEth = "BriveriaLinkRealtekEthConf.exe";
                    string toolName_rtkWifi = "BriveriaLinkRealtekWiFiConf.exe";
                    if (NetworkEventManager.Instance.SupportRtkEthWoW || NetworkEventManager.Instance.SupportRtkWIFIWoW)
                    {
                        RpcClient = InitializeFunc();
                    }

                    Task taskIntel = null;
                    if (NetworkEventManager.Instance.SupportIntelWoW)
                    {
                        LogInfo("SupportIntelWoW");
                        string strIntelPath = AppDomain.CurrentDomain.BaseDirectory + toolName_intel + " disable";
                        LogInfo(strIntelPath);
                        taskIntel = Task.Run(() =>
                        {
                            Process proc = Process.Start(new ProcessStartInfo
                            {
                                CreateNoWindow = true,
                                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                                UseShellExecute = false,
                                FileName = toolName_intel,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                Arguments = "disable"
                            });
                            proc.WaitForExit();
                            LogInfo($"{toolName_intel} = 0x{proc.ExitCode.ToString("X8")}");
                        });

                    }

                    Task taskQualcomm = null;
                    if (NetworkEventManager.Instance.SupportQualcommWoW)
                    {
                        LogInfo("SupportQualcommWoW");
                        string strQualcommPath = AppDomain.CurrentDomain.BaseDirectory + toolName_qualcomm + " disable";
                        LogInfo(strQualcommPath);
                        taskQualcomm = Task.Run(() =>
                        {
                            Process proc = Process.Start(new ProcessStartInfo
                            {
                                CreateNoWindow = true,
                                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                                UseShellExecute = false,
                                FileName = toolName_qualcomm,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                Arguments = "disable"
                            });
                            proc.WaitForExit();
                            LogInfo($"{toolName_qualcomm} = 0x{proc.ExitCode.ToString("X8")}");
                        });

                    }

                    Task taskRtkEth = null;
                    if (NetworkEventManager.Instance.SupportRtkEthWoW)
                    {
                        LogInfo("SupportRtkEthWoW");
                        string strRtkEthPath = AppDomain.CurrentDomain.BaseDirectory + toolName_rtkEth + " disable";
                        LogInfo(strRtkEthPath);

                        string rtktool_arg = "disable";
                        taskRtkEth = Task.Run(() =>
                        {
                            byte[] data = Encoding.Unicode.GetBytes(rtktool_arg);
                            if (RpcClient == IntPtr.Zero)
                            {
                                LogInfo($"RpcClient == IntPtr.Zero");
                            }
                            else if (data != null)
                            {
                                byte[] RTKBytes = new byte[data.Length + 4];
                                if (RTKBytes != null)
                                {
                                    BitConverter.GetBytes(data.Length).CopyTo(RTKBytes, 0);
                                    data.CopyTo(RTKBytes, 4);
                                    GCHandle pinObject = GCHandle.Alloc(RTKBytes, GCHandleType.Pinned);
                                    IntPtr pdata = pinObject.AddrOfPinnedObject();
                                    uint result = 0;
                                    RpcGaltenoAgentRequest(RpcClient, (int)D0i3Behavior.kRtkEthConf, RTKBytes.Length, pdata, ref result);
                                    pinObject.Free();
                                    pdata = IntPtr.Zero;
                                }
                            }
                        });

                    }

                    Task taskRtkWIFI = null;
                    if (NetworkEventManager.Instance.SupportRtkWIFIWoW)
                    {
                        LogInfo("SupportRtkWoW");
                        string strRtkPath = AppDomain.CurrentDomain.BaseDirectory + toolName_rtkWifi + " disable";
                        LogInfo(strRtkPath);

                        string rtktool_arg = "disable";
                        taskRtkWIFI = Task.Run(() =>
                        {
                            byte[] data = Encoding.Unicode.GetBytes(rtktool_arg);
                            if (RpcClient != IntPtr.Zero && data != null)
                            {
                                byte[] RTKBytes = new byte[data.Length + 4];
                                if (RTKBytes != null)
                                {
                                    BitConverter.GetBytes(data.Length).CopyTo(RTKBytes, 0);
                                    data.CopyTo(RTKBytes, 4);
                                    GCHandle pinObject = GCHandle.Alloc(RTKBytes, GCHandleType.Pinned);
                                    IntPtr pdata = pinObject.AddrOfPinnedObject();
                                    uint result = 0;
                                    RpcGaltenoAgentRequest(RpcClient, (int)D0i3Behavior.kRtkWiFiConf, RTKBytes.Length, pdata, ref result);
                                    pinObject.Free();
                                    pdata = IntPtr.Zero;
                                }
                            }
                        });
                    }

                    if (NetworkEventManager.Instance.SupportIntelWoW)
                    {
                        taskIntel?.Wait();
                    }

                    if (NetworkEventManager.Instance.SupportQualcommWoW)
                    {
                        taskQualcomm?.Wait();
                    }

                    if (NetworkEventManager.Instance.SupportRtkEthWoW)
                    {
                        taskRtkEth?.Wait();
                    }

                    if (NetworkEventManager.Instance.SupportRtkWIFIWoW)
                    {
                        taskRtkWIFI?.Wait();
                    }
                }
                catch (Exception ex)
                {
                    this.LogFatalCritical(ex, "Fatal exception occured");
                }
                finally
                {
                    if (RpcClient != IntPtr.Zero)
                    {
                        CloseRpcFunc(RpcClient);
                        RpcClient = IntPtr.Zero;
                    }

                }


                _wpk = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                this.LogFatalCritical(ex, "WowDisable: Fatal exception occured");
                throw;
            }
        }

        public bool GetResumePowerStateFlag()
        {
            return PowerEventHandler.Instance.powermgr_resume_state;
        }

        public void ReadRecoverySettingJson(string jsonRequest)
        {
            RecoveryManager.Instance.ReadSettingJson(jsonRequest, za_cpp_target);
        }

        public void RunAsToastNotifierTool (string jsonRequest)
        {
            try
            {
                // read json data
                var jsonEntityObj = JObject.Parse(jsonRequest);

                var FileCount = jsonEntityObj.Property("FileCount")?.Value?.ToString();
                var FileName = jsonEntityObj.Property("FileName")?.Value?.ToString();
                var DeviceName = jsonEntityObj.Property("DeviceName")?.Value?.ToString();
                var Wow = jsonEntityObj.Property("Wow")?.Value?.ToString();
                var ToggleStatus = jsonEntityObj.Property("ToggleStatus")?.Value?.ToString();

                if (!string.IsNullOrEmpty(FileCount) && !string.IsNullOrEmpty(FileName) && !string.IsNullOrEmpty(DeviceName))
                {
                    string originalString = Encoding.UTF8.GetString(Convert.FromBase64String(FileName));
                    string changedString = originalString;
                    if (originalString.StartsWith("userdefault"))
                    {
                        changedString = originalString.Replace("userdefault", Instance.DefaultTransferDirectory);
                    }

                    LogDebug($"==============Target path is changed to [{changedString}].");


                    Process proc = Process.Start(new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        FileName = "B9ECED6F.ASUSPCAssistant.BriveriaMyBRIVERIANotification.exe",
                        Arguments = $"-Link /file ReceiveCompleted {QuoteArgument(DeviceName)} {StripArgument(FileCount)} {QuoteArgument(changedString)}"
                    });
                    proc.OutputDataReceived += (sender, e) =>
                    {
                        LogCritical("[RunAsToastNotifierTool] Output: " + e.Data);
                    };
                    proc.BeginOutputReadLine();
                    LogCritical($"[RunAsToastNotifierTool] Wait for exit => {proc.StartInfo.Arguments}");
                    proc.WaitForExit();
                    LogCritical($"[RunAsToastNotifierTool] Finished!");
                }
                else if (!string.IsNullOrEmpty(Wow))
                {
                    LogCritical($"[RunAsToastNotifierTool] Start to send WOW toast");
                    Process proc = Process.Start(new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        FileName = "B9ECED6F.ASUSPCAssistant.BriveriaMyBRIVERIANotification.exe",
                        Arguments = $"-Link /remote wow"
                    });
                    proc.OutputDataReceived += (sender, e) =>
                    {
                        LogCritical("[RunAsToastNotifierTool] Output: " + e.Data);
                    };
                    proc.BeginOutputReadLine();
                    LogCritical($"[RunAsToastNotifierTool] Wait for exit => {proc.StartInfo.Arguments}");
                    proc.WaitForExit();
                    LogCritical($"[RunAsToastNotifierTool] Finished!");
                }
                else if(!string.IsNullOrEmpty(ToggleStatus))
                {
                    LogCritical($"[RunAsToastNotifierTool] Start to send toggle status toast");
                    Process proc = Process.Start(new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        FileName = "B9ECED6F.ASUSPCAssistant.BriveriaMyBRIVERIANotification.exe",
                        Arguments = $"-Link /remote togglestatus {StripArgument(ToggleStatus)}"
                    });
                    proc.OutputDataReceived += (sender, e) =>
                    {
                        LogCritical("[RunAsToastNotifierTool] Output: " + e.Data);
                    };
                    proc.BeginOutputReadLine();
                    LogCritical($"[RunAsToastNotifierTool] Wait for exit => {proc.StartInfo.Arguments}");
                    proc.WaitForExit();
                    LogCritical($"[RunAsToastNotifierTool] Finished!");
                }
                else
                {
                    LogCritical($"[RunAsToastNotifierTool] Bad JSON request!");
                }
            }
            catch (Exception ex)
            {
                LogFatal(ex, "RunAsToastNotifierTool: Fatal exception occured");
            }
        }
        #region Helper functions
        static string QuoteArgument(string value)
        {
            string text = (value ?? string.Empty).Replace("\"", string.Empty);
            int trailingBackslashes = text.Length - text.TrimEnd('\\').Length;
            return "\"" + text + new string('\\', trailingBackslashes) + "\"";
        }

        static string StripArgument(string value)
        {
            return Regex.Replace(value ?? string.Empty, "[\\s\"]", string.Empty);
        }

        string SecureStringToString(SecureString value)
        {
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return string.Copy(Marshal.PtrToStringUni(valuePtr));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

        SecureString StringToSecureString(string plainStr)
        {
            if (!string.IsNullOrEmpty(plainStr))
            {
                SecureString newObj = new SecureString();
                newObj.Clear();
                foreach (char c in plainStr.ToCharArray())
                {
                    newObj.AppendChar(c);
                }
                return newObj;
            }
            else
            {
                return null;
            }
        }

        string LocalUUIDGen(string prefix = "G")
        {
            Double msec = (DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds * 1000L + DateTime.Now.Millisecond;
            return string.Format("{0}{1}{2}", prefix ?? "", Guid.NewGuid(), string.Format("{0:x}", (long)msec));
        }

        async Task<byte[]> GetSignature(byte[] hashdata)
        {
            try
            {
                if (null == _connector)
                {
                    LogWarning($"Connector is null. Don't have a connection!, Please login.");
                    return null;
                }
                _connector.ZASetCusid(_cusid);
                ProtocolResult result = await _connector.SendZACommand(ReqCommand.ZAC_REQ_SIGNATURE, _cusid, "Server", hashdata, "resvered", "resvered").ConfigureAwait(false);
                if (result.ReturnCode == ProtocolErrorCode.NO_ERROR)
                {
                    LogInfo($"GetSignature Command retstring =" + result.ResponseString);
                    return result.DataContent;
                }
                else
                {
                    LogWarning($"GetSignature command failed");
                }
            }
            catch (Exception ex)
            {
                this.LogFatal(ex, "Fatal exception occured");
            }

            return null;
        }

        internal string GetOSVersion()
        {
            string OSVersion = string.Empty;

            try
            {
            using (ManagementObjectSearcher objOSDetails = new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem"))
            {
                foreach (ManagementObject objMgmt in objOSDetails.Get())
                {
                    foreach (PropertyData objProp in objMgmt.Properties)
                    {
                        OSVersion = objProp.Value.ToString();
                    }
                }
            }
            }
            catch (Exception ex)
            {
                LogCritical($"Exception", ex);
            }

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    OSVersion = OSVersion + "." + key.GetValue("UBR").ToString(); ;
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Exception", ex);
            }

            return OSVersion;
        }

        internal string GetComputerSerialNumber()
        {
            string serialNumber = string.Empty;

            try
            {
                using (ManagementObjectSearcher objOSDetails = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementObject objMgmt in objOSDetails.Get())
                    {
                        foreach (PropertyData objProp in objMgmt.Properties)
                        {
                            serialNumber = objProp.Value.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Exception", ex);
            }

            if (string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = Guid.NewGuid().ToString();
            }

            return serialNumber;
        }
        internal string GetModelName()
        {
            string modelName = string.Empty;

            try
            {
                using (ManagementObjectSearcher modelNameSearcher = new ManagementObjectSearcher(@"root\WMI", "SELECT BaseBoardProduct FROM MS_SystemInformation"))
                {
                    foreach (ManagementObject result in modelNameSearcher.Get())
                    {
                        foreach (PropertyData objProp in result.Properties)
                        {
                            modelName = objProp.Value.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Exception", ex);
            }

            return modelName;
        }

        internal string GetVolumeSerialNumber()
        {
            string volumeSerialNumber = string.Empty;

            try
            {
                string binPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string binPartition = binPath.Substring(0,1);

                using (ManagementObjectSearcher objOSDetails = new ManagementObjectSearcher(@"SELECT VolumeSerialNumber FROM Win32_LogicalDisk " + "WHERE DeviceID=\"" + binPartition + ":\""))
                {
                    foreach (ManagementObject objMgmt in objOSDetails.Get())
                    {
                        foreach (PropertyData objProp in objMgmt.Properties)
                        {
                            volumeSerialNumber = objProp.Value.ToString();
                            if (!string.IsNullOrEmpty(volumeSerialNumber))
                            {
                                return volumeSerialNumber;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Exception", ex);
            }

            if (string.IsNullOrEmpty(volumeSerialNumber))
            {
                volumeSerialNumber = "none";
            }

            return volumeSerialNumber;
        }

        internal string GetDeviceId()
        {
            string deviceId = string.Empty;

            try
            {
                using (ManagementObjectSearcher objOSDetails = new ManagementObjectSearcher("SELECT Name FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject objMgmt in objOSDetails.Get())
                    {
                        foreach (PropertyData objProp in objMgmt.Properties)
                        {
                            deviceId = objProp.Value.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Exception", ex);
            }

            return deviceId;
        }

        internal string GetSSN()
        {
            if (string.IsNullOrEmpty(_DeviceSSN))
                _DeviceSSN = GetComputerSerialNumber();

            return _DeviceSSN;
        }

        internal string GetSSN_ID()
        {
            string ssn = GetSSN();
            string volumeSerialNumber = GetVolumeSerialNumber();
            return ssn + "-"+ volumeSerialNumber;
        }

        public void SetSSN_ID(string ssnId)
        {
            try
            {
                _DeviceUUID = ssnId;
                string volumeSerialNumber = GetVolumeSerialNumber();
                int index = ssnId.LastIndexOf(volumeSerialNumber);
                if (index > 0)
                {
                    _DeviceSSN = ssnId.Substring(0, index - 1);
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Exception", ex);
            }
        }

        #endregion Helper functions
    }

    #region Galteno GUI Impementation
    internal partial class Core
    {
        private async Task PlayStreamingByUdt(string fileName)
        {
            if (_localStreamingServer == null && Path.GetExtension(fileName).Equals(".mp4"))
            {
                try
                {
                    var playMessage = new StartP2pStreamingRequest()
                    {
                        ChannelId = _signalingSender.ID,
                        TaskId = Guid.NewGuid().ToString(),
                        Blob = new byte[16],
                        FileName = fileName,
                        LinkName = current_linkName
                    };
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(playMessage.Blob);
                    }

                    var result = await _connector.SendZACommand(ReqCommand.ZAC_REQ_START_P2P_STREAMING, _targetDeviceInfo.DeviceIdentity.UserId, _targetDeviceInfo.DeviceIdentity.DeviceId, StreamingRequest.Pack(playMessage, _cusid, _DeviceUUID), "resvered", "resvered").ConfigureAwait(false);

                    if (result.ReturnCode == ProtocolErrorCode.NO_ERROR)
                    {
                        var startResult = StreamingResponse.Unpack(result.DataContent).Content as StartP2pStreamingResponse;

                        if (startResult.Result == (int)StartP2pStreamingResult.Success)
                        {
                            LogDebug("[PlayStreamingByUdt] Try to create P2P streaming task connecting to remote.");

                            var udtProxyChannel = await CreateUdtProxyChannel(playMessage.TaskId, playMessage.Blob);
                            _localStreamingServer = new TcpListener(IPAddress.Loopback, 0);
                            _localStreamingServer.Start();

                            var playTask = Task.Run(async () =>
                            {
                                var client = _localStreamingServer.AcceptTcpClient();
                                LogCritical($"[PlayStreamingByUdt] Tcp connection: {client.Client.RemoteEndPoint} accepted");
                                var streamingTask = new StreamingProxyClientTask(client, udtProxyChannel);

                                _streamingReqs.Add(streamingTask);
                                LogDebug($"[PlayStreamingByUdt] {_streamingReqs.Count} tcp connection is running");
                                streamingTask.Disposed += (s, e) =>
                                {
                                    _streamingReqs.Remove(streamingTask);
                                    LogDebug($"[PlayStreamingByUdt] {_streamingReqs.Count} tcp connection remained");
                                };
                                streamingTask.Start();

                                while (true)
                                {
                                    // Accept second, third...n tcp conntection as sub-task server.
                                    try
                                    {
                                        client = _localStreamingServer.AcceptTcpClient();
                                        LogCritical($"[PlayStreamingByUdt] New tcp connection: {client.Client.RemoteEndPoint} accepted");

                                        // Then create a udt channel as sub-task client.
                                        try
                                        {
                                            var udtProxyNewChannel = await CreateUdtProxyChannel(playMessage.TaskId, playMessage.Blob);
                                            var streamingNewTask = new StreamingProxyClientTask(client, udtProxyNewChannel);

                                            _streamingReqs.Add(streamingNewTask);

                                            LogDebug($"[PlayStreamingByUdt] {_streamingReqs.Count} tcp connection is running");
                                            streamingNewTask.Disposed += (s, e) =>
                                            {
                                                _streamingReqs.Remove(streamingNewTask);
                                                LogDebug($"[PlayStreamingByUdt] {_streamingReqs.Count} tcp connection remained");
                                            };
                                            streamingNewTask.Start();
                                        }
                                        catch (Exception ex)
                                        {
                                            LogCritical($"[PlayStreamingByUdt] Create udt proxy new channel exception occured: { ex.ToString()}");
                                            client?.Close();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogDebug($"[PlayStreamingByUdt] Accept new connection exception occured: { ex.ToString()}");
                                        break;
                                    }
                                }
                            });

                            PlayVideo(((IPEndPoint)_localStreamingServer.LocalEndpoint).Port, startResult.FileNameId, playMessage.TaskId, (int)PlayVideoSource.FromRemote);
                        }
                        else
                        {
                            LogCritical($"[PlayStreamingByUdt] Get ZA command result error: {startResult.Result}.");
                        }
                    }
                    else
                    {
                        throw new Exception("[PlayStreamingByUdt] The result of SendZACommand() is failed.");
                    }
                }
                catch (Exception ex)
                {
                    LogCritical($"[PlayStreamingByUdt] Exception: {ex.ToString()}");
                }
            }
        }
    }
    #endregion
}
