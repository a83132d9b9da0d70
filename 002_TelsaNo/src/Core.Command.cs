/*
 * Drives a device's session with a relay server. RegisterCommand obtains link credentials, a
 * server address, a STUN address and an RSA public key; LoginCommand uses them to build or reuse a
 * single relay connector and connect; LogoutCommand tears that state down again. The link name,
 * the link hash held as a SecureString, the server and STUN addresses, the capability flags and
 * the connector are shared fields that later calls read. So registration has to succeed before
 * login, and login before the capability, signaling and record calls, which return early while the
 * connector is null. RegisterCommand and LoginCommand take the register and login semaphores in
 * the same order, and LoginCommand also holds the connector semaphore while it creates or uses the
 * connector. Messages arriving on the connector are dispatched by prefix to wake-on-LAN
 * configuration, server switching or reconnection, and every message other than a heartbeat also
 * renews the auto-logout expiry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Thinktecture.Relay.OnPremiseConnector;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Management;
using System.IO.Compression;
using System.Drawing.Imaging;
using System.IO;
using System.Timers;
using System.Xml;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Reflection;
using System.Net;
using LumiSoft.Net.STUN.Client;
using System.Runtime.Serialization.Json;
using BRIVERIA.Galteno.RemoteDesktop;
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using BRIVERIA.Galteno.Signaling;
using System.Net.NetworkInformation;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Win32;

namespace BRIVERIA.Galteno
{
    partial class Core : GaltenoLog
    {
        /// <summary>
        /// Registers the device and returns a RegisterResult cast to int. The payload goes first to
        /// the connector's static token-less user-info registration and then through ZaCmdFunc. On
        /// result "1" or "2" the reply's link name, link hash, server DNS, transfer DNS and public
        /// key are stored for LoginCommand. An empty region returns ZAServerRegFail before any
        /// semaphore is taken. An empty reply, or one with a non-zero return_code, gives ServerERR.
        /// </summary>
        public int RegisterCommand(string cusid, string email, string ticket, string symbolicName, string callername)
        {
            // Default result; every path that returns normally overwrites it.
            ZACommandWrapper.Connectivity.RegisterResult t_registerResult = ZACommandWrapper.Connectivity.RegisterResult.InternelError;

            LogCritical($"Current region: {_CurrentRegion}");

            if (string.IsNullOrEmpty(_CurrentRegion))
            {
                LogCritical("RegisterCommand failed: Can't get current region!");
                t_registerResult = ZACommandWrapper.Connectivity.RegisterResult.ZAServerRegFail;
                return (int)t_registerResult;
            }

            // Picks the initial server URL and STUN address. A configured debug server overrides
            // the region, and the CN constants apply only when no debug server is set.
            // LogoutCommand repeats the same three-way choice to restore these defaults, so a
            // change here has to be mirrored there.
            if (_CurrentRegion == "CN" && string.IsNullOrEmpty(m_dbg_server))
            {
                current_serverURL = Constants.zA_CN_baseUrl.AbsoluteUri;
                current_stunserver = "203.0.113.10";
            }
            else if(string.IsNullOrEmpty(m_dbg_server))
            {
                current_serverURL = Constants.zA_default_baseUrl.AbsoluteUri;

                current_stunserver = "203.0.113.20";
            }
            else
            {
                current_serverURL = m_dbg_server;
                current_stunserver = "203.0.113.20";
            }
            // Takes both semaphores in the same order as LoginCommand, so a register and a login
            // cannot each hold one while waiting on the other. The fields below are written only
            // while both are held.
            _core_register_sem.Wait();
            _core_login_sem.Wait();
            try
            {
                _cusid = cusid;
                _email = email;
                _ticket = ticket;

                // string.Format builds the JSON, with doubled braces giving literal braces. Values
                // are inserted as they are. The caller name gets the "ZA:" prefix, the same way
                // LoginCommand sets _CallerAppName.
                string register_parameter = string.Format(
                    "{{\"uuid\":\"{0}\", \"ssn\":\"{1}\", \"capp_ver\":\"{2}\", \"cser_ver\":\"{3}\", \"os_ver\":\"{4}\", \"cln\":\"{5}\", \"dm\":\"{6}\", \"cusid\":\"{7}\", \"capp_name\":\"{8}\",\"email\":\"{9}\", \"ticket\":\"{10}\", \"srvadr\":\"{11}\", \"za_cpp_target\":\"{12}\",\"apptype\":\"{13}\", \"symbolicname\":\"{14}\"}}",
                    _DeviceUUID, _DeviceSSN, _CallerAgentVersion, _CallerServiceVersion, _OSVersion, _CurrentUiLanguage, _DeviceModel, _cusid, "ZA:" + callername, _email, _ticket, current_serverURL, za_cpp_target, m_dbg_apptype, symbolicName);

                RelayServerConnector.RegisterBRIVERIAUserInfoWithoutToken(register_parameter, new Uri(current_serverURL));
                LogDebug("Use ZA_CMD_CPP");
                // The native command answers with a JSON string holding return_code, the HTTP
                // status and reason, and, on success, the registration fields read below.
                string jstr = ZaCmdFunc((int)ZaCmd.ZaRegisterV1_5, za_cpp_target, register_parameter);
                JObject RegisterCommand_response = null;

                string return_code = "-1";
                string http_status_code = "0";
                string http_status_reason = string.Empty;
                // A null reply is treated as empty. That keeps return_code at "-1", so the method
                // ends with ServerERR without parsing anything.
                if (jstr == null)
                {
                    jstr = string.Empty;
                }

                if (jstr != string.Empty)
                {
                    RegisterCommand_response = JObject.Parse(jstr);
                    // JObject.Property returns null for a missing key, so a reply lacking any of
                    // these three keys throws here. The finally still releases both semaphores.
                    return_code = RegisterCommand_response.Property("return_code").Value.ToString();
                    http_status_code = RegisterCommand_response.Property("http_status_code").Value.ToString();
                    http_status_reason = RegisterCommand_response.Property("http_status_reason").Value.ToString();
                    LogCritical("return_code=" + return_code + ", reason=" + http_status_reason);
                }
                else
                {
                    LogDebug("za response is empty!");
                }

                // "0" means the native call itself succeeded. The server's own verdict is the
                // separate result field read next.
                if (return_code == "0")
                {
                    string RegisterCommand_response_ServerReportRegisterResponse = RegisterCommand_response.Property("response").Value.ToString();
                    string Proto_RegisterCommand_response_result = RegisterCommand_response.Property("result").Value.ToString();
                    string Proto_RegisterCommand_response_linkName = RegisterCommand_response.Property("linkName").Value.ToString();
                    string Proto_RegisterCommand_response_linkHash = RegisterCommand_response.Property("linkHash").Value.ToString();
                    string Proto_RegisterCommand_response_pubKey = RegisterCommand_response.Property("pubKey").Value.ToString();
                    string Proto_RegisterCommand_response_azureVMDNS = RegisterCommand_response.Property("azureVMDNS").Value.ToString();
                    // The transfer URL falls back to the VM DNS value. When transferDNS is absent,
                    // Property returns null and dereferencing it throws; the catch only logs, so
                    // this default stays.
                    string Proto_RegisterCommand_response_transferURL = Proto_RegisterCommand_response_azureVMDNS;
                    try
                    {
                        Proto_RegisterCommand_response_transferURL = RegisterCommand_response.Property("transferDNS").Value.ToString();
                        LogCritical($"transferDNS = {Proto_RegisterCommand_response_transferURL}");
                    }
                    catch
                    {
                        LogCritical($"No transferDNS in Reg resp");
                    }

                    LogVerbose($"Register Command retstring = {RegisterCommand_response_ServerReportRegisterResponse}");
                    // Only results "1" and "2" store credentials. Any other numeric result is
                    // logged but still returned as its RegisterResult value at the end.
                    if (Proto_RegisterCommand_response_result == "1" || Proto_RegisterCommand_response_result == "2")
                    {
                        current_linkName = Proto_RegisterCommand_response_linkName;
                        // Disposes the previous link hash before replacing it, so the old secret
                        // is not left in an undisposed SecureString.
                        if (current_linkHash != null)
                        {
                            current_linkHash.Dispose();
                            current_linkHash = null;
                        }
                        current_linkHash = StringToSecureString(Proto_RegisterCommand_response_linkHash);
                        current_serverURL = Proto_RegisterCommand_response_azureVMDNS;
                        current_transferURL = Proto_RegisterCommand_response_transferURL;

                        // Resets the STUN address to the regional base host name, then resolves it
                        // to its first DNS address. If resolution throws, the regional literal
                        // address is used instead.
                        if (_CurrentRegion == "CN")
                        {
                            current_stunserver = Constants.zA_CN_baseUrl.DnsSafeHost;
                        }
                        else
                        {
                            current_stunserver = Constants.zA_default_baseUrl.DnsSafeHost;
                        }

                        try
                        {
                            current_stunserver = Dns.GetHostAddresses(current_stunserver)[0].ToString();
                        }
                        catch(Exception e)
                        {
                            LogCritical("Exception",e);
                            LogCritical("Can't get Stun server IP, use default.");
                            if (_CurrentRegion == "CN")
                            {
                                current_stunserver = "203.0.113.10";
                            }
                            else
                            {
                                current_stunserver = "203.0.113.20";
                            }
                        }
                        LogCritical("Register server URL = " + current_serverURL);

                        // "NoDNS" in the reply means no server DNS was assigned. In that case the
                        // debug server URL is used, and the STUN address keeps the value chosen
                        // just above. Otherwise the STUN address is overwritten again with the
                        // first address of the host in azureVMDNS, falling back to the regional
                        // literal if that URI is malformed or does not resolve.
                        if (current_serverURL == "NoDNS")
                        {
                            current_serverURL = m_dbg_server;
                            LogCritical("Register server URL(NoDNS workaround) = " + current_serverURL);
                            LogCritical("Stunserver URL(NoDNS workaround) = " + current_stunserver);
                        }
                        else
                        {
                            try
                            {
                                string stunsrv_ip_string = Dns.GetHostAddresses(new Uri(Proto_RegisterCommand_response_azureVMDNS).Host)[0].ToString();
                                current_stunserver = stunsrv_ip_string;
                            }
                            catch(Exception e)
                            {
                                LogCritical("Bad Stun server URI", e);
                                if (_CurrentRegion == "CN")
                                {
                                    current_stunserver = "203.0.113.10";
                                }
                                else
                                {
                                    current_stunserver = "203.0.113.20";
                                }
                            }
                        }
                        // pk is created once and reused; only its public key is replaced on each
                        // successful registration.
                        if (pk == null)
                        {
                            pk = new PBK();
                        }
                        // The reply carries only the base64 modulus. The exponent is fixed to the
                        // big-endian bytes 01 00 01, that is 65537.
                        pk.pubkey = new RSAParameters
                        {
                            Modulus = System.Convert.FromBase64String(Proto_RegisterCommand_response_pubKey),
                            Exponent = new byte[] { 0x01, 0x00, 0x01 }
                        };

                        LogVerbose("Got pubkey!");
                    }
                    else
                    {
                        LogCritical("Register zacmd failed! httpcode=" + http_status_code + ", httpreason=" + http_status_reason + ", zacmd_result=" + Proto_RegisterCommand_response_result);
                    }

                    // int.Parse throws for a non-numeric result, and the enum cast accepts any
                    // integer the server sends.
                    t_registerResult = (ZACommandWrapper.Connectivity.RegisterResult)int.Parse(Proto_RegisterCommand_response_result);
                }
                else
                {
                    LogCritical("Register zacmd failed! httpcode=" + http_status_code + ", httpreason=" + http_status_reason);
                    t_registerResult = ZACommandWrapper.Connectivity.RegisterResult.ServerERR;
                }
            }
            finally
            {
                // Releases the semaphores in reverse order of acquisition, whether the body
                // returned or threw.
                System.GC.Collect();
                _core_login_sem.Release();
                _core_register_sem.Release();
            }
            return (int)t_registerResult;
        }

        /// <summary>
        /// Uses the connector's back-off value. Before a login has created a connector, it answers
        /// a fixed 2 seconds.
        /// </summary>
        public TimeSpan GetRandomWaitTime()
        {
            if (_connector == null)
            {
                LogCritical("Connector is null. return minWaitTime 2s");
                return TimeSpan.FromSeconds(2);
            }

            return _connector.GetRandomWaitTime();
        }

        /// <summary>
        /// Re-login shortcut: reuses the symbolic name stored by the last full LoginCommand and the
        /// placeholder verification code "no_code".
        /// </summary>
        public async Task<bool> LoginCommand(bool retry = false)
        {
            return await LoginCommand(current_symbolic_name, retry, "no_code");
        }

        /// <summary>
        /// Builds the login payload and connects the relay connector, creating the connector and
        /// its event handlers on first use. It needs current_linkName, current_linkHash and
        /// current_serverURL from a successful RegisterCommand; with current_linkHash null, the
        /// Copy call throws. Any failure is logged and rethrown as a generic "Login Exception!".
        /// The return value is connected_state, which only the connector's Connected and
        /// Disconnected handlers set.
        /// </summary>
        public async Task<bool> LoginCommand(string symbolicName, bool retry = false, string vcode = "no_code", string callername = null)
        {
            _core_register_sem.Wait();
            _core_login_sem.Wait();
            try
            {
                string verificationCode = vcode;
                current_symbolic_name = symbolicName;

                if (callername != null)
                {
                    _CallerAppName = "ZA:" + callername;
                }
                // Capability detection is best effort: an exception is logged, and login continues
                // with whatever bits were set so far. Bits are only ORed in here, never cleared;
                // only UpdateCapability clears them.
                try
                {
                    // Makes sure the status file's folder exists, and that an existing file gets
                    // the agent permissions before it is overwritten below.
                    if (!System.IO.Directory.Exists(Path.GetDirectoryName(_WowLogPath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_WowLogPath));
                    }
                    if (System.IO.File.Exists(_WowLogPath))
                    {
                        GaltenoAgent.Instance.SetFilePermissionForAgent(_WowLogPath);
                    }
                    // AOAC support takes precedence: WakeOnLanWNS is set and the NIC wake-on-LAN
                    // checks are not consulted. Only without AOAC does any of the four NIC checks
                    // set WakeOnLan. Each branch rewrites the status file from scratch under
                    // _WowLogLocker, and the NIC branch appends one line per supported check.
                    if (PowerEventHandler.Instance.SupportAOAC)
                    {
                        _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.WakeOnLanWNS;
                        LogDebug("Set ClientCapability.WakeOnLanWNS");
                        lock (_WowLogLocker)
                        {
                            System.IO.File.WriteAllText(_WowLogPath, $"ClientCapability.WakeOnLan ON/WakeOnLanWNS");
                        }
                    }
                    else if (NetworkEventManager.Instance.SupportIntelWoW || NetworkEventManager.Instance.SupportRtkWIFIWoW || NetworkEventManager.Instance.SupportQualcommWoW || NetworkEventManager.Instance.SupportRtkEthWoW)
                    {
                        _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.WakeOnLan;
                        LogDebug("Set ClientCapability.WakeOnLanS3");
                        lock (_WowLogLocker)
                        {
                            System.IO.File.WriteAllText(_WowLogPath, $"ClientCapability.WakeOnLan ON/WakeOnLanS3:");
                            if (NetworkEventManager.Instance.SupportIntelWoW)
                            {
                                System.IO.File.AppendAllText(_WowLogPath, $"\nSupportIntelWoW");
                            }
                            if (NetworkEventManager.Instance.SupportRtkWIFIWoW)
                            {
                                System.IO.File.AppendAllText(_WowLogPath, $"\nSupportRtkWIFIWoW");
                            }
                            if (NetworkEventManager.Instance.SupportRtkEthWoW)
                            {
                                System.IO.File.AppendAllText(_WowLogPath, $"\nSupportRtkEthWoW");
                            }
                            if (NetworkEventManager.Instance.SupportQualcommWoW)
                            {
                                System.IO.File.AppendAllText(_WowLogPath, $"\nSupportQualcommWoW");
                            }
                        }
                    }
                    else
                    {
                        LogDebug("No ClientCapability.WakeOnLan");
                        lock (_WowLogLocker)
                        {
                            System.IO.File.WriteAllText(_WowLogPath, $"ClientCapability.WakeOnLan OFF");
                        }
                    }
                    // RemoteLoginAllowed and AllowNoPasswordRDP are considered only when RDP is
                    // supported at all.
                    if (RdpCheckSupport()) 
                    {
                        _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.RemoteDesktop;
                        LogDebug("Set ClientCapability.RemoteDesktop");
                        if (RdpCheckLoginAllowed())
                        {
                            _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.RemoteLoginAllowed;
                            LogDebug("Set ClientCapability.RemoteLoginAllowed");
                        }
                        if (RdpCheckNoPasswordAllowed())
                        {
                            _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.AllowNoPasswordRDP;
                            LogDebug("Set ClientCapability.AllowNoPasswordRDP");
                        }
                    }
                }
                catch (Exception e)
                {
                    LogDebug("Set ClientCapability Exception", e);
                }
                string UserAccount=WindowsIdentity.GetCurrent().Name ;//like user or user@domain
                try
                { 
                    string sid = WindowsIdentity.GetCurrent().User.ToString();//sid
                    string microsoftEmail;
                    GetMicrosoftEmailIfIsMicrosoftWindowsUser(sid, out microsoftEmail);
                    if (!string.IsNullOrEmpty(microsoftEmail))
                    {
                        string[] separatingChars = { "\\" };
                        string[] keyWords = UserAccount.Split(separatingChars, StringSplitOptions.None);
                        if (keyWords.Length >= 2)
                        {
                            //domain\user -> domain\email(Email is in cloud Server)
                            UserAccount = keyWords[0];
                            for (int i = 1; i < keyWords.Length - 1; i++)
                            {
                                UserAccount = $"{UserAccount}\\{keyWords[i]}";
                            }
                            UserAccount = $"{UserAccount}\\{microsoftEmail}";
                        }
                    }
                }
                catch (Exception e)
                {
                    LogFatalCritical(e, "Get user windows account pc name exception occured");
                }
                LogCritical("The pc name is [" + UserAccount + "]");
                LogCritical("The pc capabilities is [" + _ClientCapabilities.ToString() + "]");
                // The symbolic_name field is filled from _DeviceName, not from the symbolicName
                // argument. The argument is only kept in current_symbolic_name for the
                // parameterless overload.
                JObject jobject = new JObject();
                jobject["uuid"] = _DeviceUUID;
                jobject["ssn"] = _DeviceSSN;
                jobject["capp_ver"] = _CallerAgentVersion;
                jobject["cser_ver"] = _CallerServiceVersion;
                jobject["os_ver"] = _OSVersion;
                jobject["cln"] = _CurrentUiLanguage;
                jobject["dm"] = _DeviceModel;
                jobject["cusid"] = _cusid;
                jobject["capp_name"] = _CallerAppName;
                jobject["symbolic_name"] = _DeviceName;
                jobject["code"] = verificationCode;
                jobject["cap"] = _ClientCapabilities.ToString();
                jobject["za_cpp_target"] = za_cpp_target;
                jobject["uacct"] = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(UserAccount));
                // The connector semaphore is taken inside the register and login semaphores, and
                // guards creation and use of _connector.
                _core_connector_sem.Wait();
                try
                {
                    // The connector and its three event handlers are created only once. Later
                    // logins reuse them, so handlers are not attached twice; only the user-info,
                    // login-info and connect steps below run again.
                    if (_connector == null)
                    {
                        //Connect to Relay Server as RelayService by using Agent unique ID and LinkHash.
                        using (var secure_string_copy = current_linkHash.Copy())
                        {
                            _connector = new RelayServerConnector(
                                Assembly.GetEntryAssembly(),
                                current_linkName,
                                secure_string_copy,
                                new Uri(current_serverURL),
                                requestTimeout.Seconds,
                                accessTokenRefreshWindow.Seconds,
                                null
                            );
                        }
                        // This handler only clears the flag. The reconnect trigger shown in this
                        // class is the RelayServerConnectionOnCloseEvent message handled in
                        // OnMessageArrived.
                        _connector.Disconnected += (s, e) =>
                        {
                            this.connected_state = false;
                            LogCritical($"Connection to the RelayServer was actively closed. In a non-demo environment you could shutdown the service now.");
                            return;
                        };
                        // On connect, the relay URL is stored under HKCU in the 64-bit view,
                        // creating the key if needed. The connected, resume and recovery flags are
                        // then set. The sender object's text is the login response as JSON: its
                        // autoLogoutDuration sets the expiry, with a non-numeric value giving 0
                        // and a missing key throwing inside the handler. The whole response then
                        // goes out as a binding notification, and each shared directory gets a
                        // full-control rule for the current cusid.
                        _connector.Connected += (s, e) =>
                        {
                            string strSubkey = @"SOFTWARE\BRIVERIA\BriveriaAutoTest";
                            RegistryKey baseKey2 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                            if (baseKey2 != null)
                            {
                                RegistryKey subKey = baseKey2.OpenSubKey(strSubkey,true);
                                if (subKey == null)
                                {
                                    subKey = baseKey2.CreateSubKey(strSubkey,true);
                                }
                                subKey.SetValue("RelayUrl", current_serverURL);
                              
                            }

                            connected_state = true;
                            PowerEventHandler.Instance.powermgr_resume_state = true;
                            RecoveryManager.Instance.bRecovery_finished = true;
                            LogCritical($"Connection to the RelayServer was actively opened({s.ToString()}).");
                            LogCritical($"powermgr_resume_state={PowerEventHandler.Instance.powermgr_resume_state}");
                            JObject response_jobject = JObject.Parse(s.ToString());
                            int tt;
                            int.TryParse(response_jobject.Property("autoLogoutDuration").Value.ToString(), out tt);
                            autoLogoutDuration = tt;
                            UpdateExpireTime(autoLogoutDuration);
                            {
                                PairDeviceBindingNotification(response_jobject.ToString(), "LoginV1_5Response");
                            }
                            {
                                foreach (var dir in _sharedDir)
                                {
                                    int result = FileManagerAddOrUpdateRuleByCusid(dir, (int)GaltenoAgent.FileManagerAccess.Right.FullControl, true, Instance.Cusid);
                                    LogDebug($"FileManagerAddOrUpdateRule = ({dir}, {result})");
                                }
                            }
                            return;
                        };
                        // Messages are plain strings dispatched by prefix. The wake-on-LAN and
                        // server-switch work runs in fire-and-forget tasks so the handler returns
                        // at once; exceptions inside those tasks are not caught here.
                        _connector.OnMessageArrived += (s, e) =>
                        {
                            LogCritical("Get SignalR message:" + s.ToString());
                            if (s.ToString().StartsWith("IsWowCapAbilityChangeRequest:"))
                            {
                                try
                                {
                                    int capability = -1;
                                    // The text after the prefix must parse as an int, otherwise
                                    // nothing changes. A set WakeOnLan bit starts configuration
                                    // and any other value starts a disable. current_wow_s3_enable
                                    // records the choice before the task runs.
                                    string value = s.ToString().Remove(0, "IsWowCapAbilityChangeRequest:".Length);
                                    LogDebug("Get wow cap:" + value);
                                    if (Int32.TryParse(value, out capability))
                                    {
                                        if ((capability & (int)ZACommandWrapper.Connectivity.ClientCapability.WakeOnLan) > 0)
                                        {
                                            current_wow_s3_enable = true;
                                            Task task = Task.Run(async () =>
                                            {
                                                ZACommandWrapper.Connectivity.SleepMode wow_opt = ZACommandWrapper.Connectivity.SleepMode.InvalidMode;
                                                // Hibernate is requested only when the debug sleep
                                                // mode is "1"; otherwise InvalidMode is passed.
                                                if (Instance.m_sleepmode_dbg == "1")
                                                    wow_opt = ZACommandWrapper.Connectivity.SleepMode.Hibernate;
                                                bool wow_ret = await WowConfig(string.Empty, wow_opt).ConfigureAwait(false);
                                                LogInfo("WowConfig result=" + wow_ret.ToString());
                                            });
                                        }
                                        else
                                        {
                                            current_wow_s3_enable = false;
                                            Task task = Task.Run(() =>
                                            {
                                                bool wow_ret = WowDisable();
                                                LogInfo("WowDisable result=" + wow_ret.ToString());
                                            });
                                        }
                                    }
                                }
                                catch (Exception ee)
                                {
                                    LogCritical("Exception", ee);
                                }
                            }
                            else if (s.ToString().StartsWith("IsSwitchServerRequest:"))
                            {
                                try
                                {
                                    // Everything after the prefix goes to the reconnect manager as
                                    // the target location, unparsed.
                                    string location = s.ToString().Remove(0, "IsSwitchServerRequest:".Length);
                                    Task task = Task.Run(async () =>
                                    {
                                        await AutoReconnectManager.Instance.SwitchServerAsync(location);
                                    });
                                }
                                catch (Exception e1)
                                {
                                    LogCritical("Exception", e1);
                                }
                            }
                            else if (s.ToString() == "RelayServerConnectionOnCloseEvent")
                            {
                                LogCritical("RelayServerConnectionOnCloseEvent: call AutoReconnectManager");
                                AutoReconnectManager.Instance.Start();
                            }

                            // Every message except a heartbeat, including the control messages
                            // above, counts as activity and moves the auto-logout expiry forward
                            // by autoLogoutDuration.
                            if (s.ToString() != "IsHeartbeatRequest")
                            {
                                PowerEventHandler.Instance.UpdateLastActiveTime();
                                {
                                    UpdateExpireTime(autoLogoutDuration);
                                }
                            }
                            return;
                        };
                        // Registers the on-premise targets on the new connector; like the
                        // handlers, this happens only at creation.
                        this.SetupOnPremiseTarget(_connector);
                    }
                    // Re-sent on every login, so capability and account changes reach the server
                    // even when the connector is reused.
                    _connector.RegisterBRIVERIAUserInfo(jobject.ToString(
                        Newtonsoft.Json.Formatting.None
                    ));
                    _connector.RegisterBRIVERIAUserPowerAction(GetResumePowerStateFlag);
                    _connector.RelayedRequestHeader = "X-Relayed";
                    {
                        // The login info needs the hash as a plain string, so it is read from a
                        // disposable copy of the SecureString.
                        using (var secure_string_copy = current_linkHash.Copy())
                        {
                            _connector.SetLoginUserInfo(current_linkName, SecureStringToString(secure_string_copy));
                        }
                    }
                    // The retry flag is passed through to the connector's login. The streaming
                    // certificate is installed only after that call returns without throwing.
                    await _connector.ConnectAsyncWithLogin(retry).ConfigureAwait(false);
                    await InstallStreamingServerCertificate().ConfigureAwait(false);
                }
                finally
                {
                    System.GC.Collect();
                    _core_connector_sem.Release();
                }
            }
            catch (Exception e)
            {
                LogFatalCritical(e, "Fatal exception occured");
                LogDebug(e?.InnerException?.Message);
                LogDebug(e?.StackTrace?.ToString());
                throw new Exception("Login Exception!");
            }
            finally
            {
                System.GC.Collect();
                _core_login_sem.Release();
                _core_register_sem.Release();
            }
            return connected_state;
        }
        /// <summary>
        /// Re-checks only the capability bits named in updateCap against the current hardware and
        /// settings. Each supported bit is set, each unsupported one is cleared, and bits outside
        /// updateCap keep their value. Example: updateCap = RemoteDesktop with RdpCheckSupport()
        /// false clears RemoteDesktop but leaves RemoteLoginAllowed as it was. The full mask is
        /// then sent as SetCapability. Returns true only if the protocol call succeeded and the
        /// server answered OK, and false without a connector. Exceptions are logged and rethrown.
        /// </summary>
        public async Task<bool> UpdateCapability(ZACommandWrapper.Connectivity.ClientCapability updateCap)
        {
            bool result = false;

            try
            {
                if (_connector == null)
                {
                    LogCritical("Connector is null. Don't have a connection!, Please login.");
                    return result;
                }

                if ((updateCap & ZACommandWrapper.Connectivity.ClientCapability.WakeOnLanWNS) > 0)
                {
                    if (PowerEventHandler.Instance.SupportAOAC)
                        _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.WakeOnLanWNS;
                    else
                        _ClientCapabilities = _ClientCapabilities & ~ZACommandWrapper.Connectivity.ClientCapability.WakeOnLanWNS;
                }
                if ((updateCap & ZACommandWrapper.Connectivity.ClientCapability.WakeOnLan) > 0)
                {
                    if (NetworkEventManager.Instance.SupportIntelWoW ||
                        NetworkEventManager.Instance.SupportRtkWIFIWoW ||
                        NetworkEventManager.Instance.SupportQualcommWoW ||
                        NetworkEventManager.Instance.SupportRtkEthWoW)
                        _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.WakeOnLan;
                    else
                        _ClientCapabilities = _ClientCapabilities & ~ZACommandWrapper.Connectivity.ClientCapability.WakeOnLan;
                }
                if ((updateCap & ZACommandWrapper.Connectivity.ClientCapability.RemoteDesktop) > 0)
                {
                    if (RdpCheckSupport())
                        _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.RemoteDesktop;
                    else
                        _ClientCapabilities = _ClientCapabilities & ~ZACommandWrapper.Connectivity.ClientCapability.RemoteDesktop;
                }
                if ((updateCap & ZACommandWrapper.Connectivity.ClientCapability.RemoteLoginAllowed) > 0)
                {
                    if (RdpCheckLoginAllowed())
                        _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.RemoteLoginAllowed;
                    else
                        _ClientCapabilities = _ClientCapabilities & ~ZACommandWrapper.Connectivity.ClientCapability.RemoteLoginAllowed;
                }
                if ((updateCap & ZACommandWrapper.Connectivity.ClientCapability.AllowNoPasswordRDP) > 0)
                {
                    if (RdpCheckNoPasswordAllowed())
                        _ClientCapabilities = _ClientCapabilities | ZACommandWrapper.Connectivity.ClientCapability.AllowNoPasswordRDP;
                    else
                        _ClientCapabilities = _ClientCapabilities & ~ZACommandWrapper.Connectivity.ClientCapability.AllowNoPasswordRDP;
                }

                byte[] reqContent = ZACommandWrapper.Connectivity.ZAJsonSerializer.ToJSONbin<ZACommandWrapper.Connectivity.SetCapabilityRequest>(new ZACommandWrapper.Connectivity.SetCapabilityRequest(
                    current_linkName,
                    _ClientCapabilities));

                // Sets the cusid on the connector before the command is sent.
                _connector.ZASetCusid(this._cusid);
                ZACommandWrapper.ProtocolResult pr = await _connector.SendZACommand(ZACommandWrapper.Connectivity.ReqCommand.SetCapability, _cusid, "Server", reqContent, "resvered", "resvered").ConfigureAwait(false);
                if (pr.ReturnCode == ZACommandWrapper.ProtocolErrorCode.ERR_SUCCESS)
                {
                    LogInfo("Set Capability Command retstring =" + pr.ResponseString);
                    ZACommandWrapper.Connectivity.SetCapabilityResponse resp_SetCapability = ZACommandWrapper.Connectivity.ZAJsonSerializer.DeserializeJSonbin<ZACommandWrapper.Connectivity.SetCapabilityResponse>(pr.DataContent);
                    result = (resp_SetCapability.result == ZACommandWrapper.Connectivity.ZaResult.OK);
                }
                else
                {
                    LogCritical("Set Capability Command Failed");
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "UpdateCapability: Fatal exception occured!");
                throw;
            }
            return result;
        }
        /// <summary>
        /// Stores the UUID used in later register and login payloads and in GetInfo.
        /// </summary>
        public void SetUUIDCommand(string uuid)
        {
            try
            {
                _DeviceUUID = uuid;
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "SetUUIDCommand: Fatal exception occured");
                throw;
            }
        }
        /// <summary>
        /// Builds the status JSON by hand. connected_state is a bool, so it appears as True or
        /// False inside quotes.
        /// </summary>
        public string GetInfo(string request)
        {
            return string.Format("{{\"uuid\":\"{0}\", \"login_state\":\"{1}\", \"link_state\":\"{2}\"}}", _DeviceUUID, ui_connected_state.ToString(), connected_state);
        }

        /// <summary>
        /// Opens a peer-to-peer path to another device. A SignalingSender is created against the
        /// current STUN server on port 3478, the standard STUN port. Its public and local endpoints
        /// go in a SETUP request through the relay to the target's link name, and the reply is used
        /// to start the sender. On success any previous sender is closed and replaced. Every
        /// failure, including an exception, returns false and keeps the previous sender.
        /// </summary>
        public async Task<bool> StartSignaling(string targetInfo, uint cpid)
        {
            try
            {
                if (_connector == null)
                {
                    LogCritical("Connector is null. Don't have a connection!, Please login.");
                    return false;
                }
                var targetDeviceInfo = ZACommandWrapper.Connectivity.ZAJsonSerializer.DeserializeJSon<ZACommandWrapper.Connectivity.DeviceInfo>(targetInfo);
                var sender = new SignalingSender();
                var reason = new BRIVERIA.Galteno.Signaling.DataCollection.ReasonCollection();
                if (!await sender.Create(current_stunserver, "3478", current_linkName, reason).ConfigureAwait(false))
                {
                    LogCritical($"StartSignaling: create sender failed ({reason.Fail}) {reason.Exception}");
                    return false;
                }
                // Missing endpoints are sent as empty strings rather than null.
                var request = new ZACommandWrapper.Connectivity.SignalingRequest
                {
                    RequestCmd = ZACommandWrapper.Connectivity.SignalingReqCmd.SETUP,
                    RequestID = sender.ID,
                    RecordID = Guid.NewGuid().ToString(),
                    PublicIP = sender.PublicEndPoint?.Address.ToString() ?? string.Empty,
                    PublicPort = sender.PublicEndPoint?.Port.ToString() ?? string.Empty,
                    LocalIP = sender.LocalEndPoint?.Address.ToString() ?? string.Empty,
                    LocalPort = sender.LocalEndPoint?.Port.ToString() ?? string.Empty,
                };
                // Sent without a timeout, so this await lasts as long as the target takes to
                // answer the relayed request.
                var httpResponse = await _connector.PostWithoutTimeout($"relay/{targetDeviceInfo.LinkName}/Signaling", null,
                    new ByteArrayContent(ZACommandWrapper.Connectivity.ZAJsonSerializer.ToJSONbin(request)), System.Threading.CancellationToken.None).ConfigureAwait(false);
                var response = ZACommandWrapper.Connectivity.ZAJsonSerializer.DeserializeJSonbin<ZACommandWrapper.Connectivity.SignalingResponse>(await httpResponse.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                // sender.Start runs on the thread pool and is skipped when the reply already
                // reports failure. In either failure case, the new sender is closed.
                if (!response.Result || !await Task.Run(() => sender.Start(response, reason)).ConfigureAwait(false))
                {
                    LogCritical($"StartSignaling: signaling with [{targetDeviceInfo.LinkName}] failed ({response.FailReason}) {response.ExceptionReason}");
                    sender.Close();
                    return false;
                }
                // The previous sender is closed only after the new one has started.
                _signalingSender?.Close();
                _signalingSender = sender;
                return true;
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "StartSignaling: Fatal exception occured!");
                return false;
            }
        }
        /// <summary>
        /// Forwards already-serialized signaling info to the server. The reply is not inspected,
        /// and exceptions are logged rather than thrown.
        /// </summary>
        public async Task RecordSignalingInfo(byte[] signalingInfoJsonBin)
        {
            try
            {
                if (_connector == null)
                {
                    LogWarning("Connector is null. Don't have a connection!, Please login.");
                    return;
                }

                var pr = await _connector.SendZACommand(ZACommandWrapper.Connectivity.ReqCommand.SignalingInfo, _cusid, "Server", signalingInfoJsonBin, "resvered", "resvered").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogCritical("RecordSignalingInfo fatal exception occured: " + ex.ToString());
            }
        }
        /// <summary>
        /// Same pattern as RecordSignalingInfo, for P2P application info.
        /// </summary>
        public async Task RecordP2pApplicationInfo(byte[] p2pApplicationInfoJsonBin)
        {
            try
            {
                if (_connector == null)
                {
                    LogWarning("Connector is null. Don't have a connection!, Please login.");
                    return;
                }

                var pr = await _connector.SendZACommand(ZACommandWrapper.Connectivity.ReqCommand.P2pApplicationInfo, _cusid, "Server", p2pApplicationInfoJsonBin, "resvered", "resvered").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "RecordSignalingInfo fatal exception occured");
            }
        }
        /// <summary>
        /// Tears down every local remote-session component at once: the expiry timer, all signaling
        /// receivers, the RDP TCP proxy and the streaming server. Always returns true.
        /// </summary>
        public bool DisconnectDevice(string targetInfo)
        {
            if (_signalingSenderExpiredTimer != null)
            {
                _signalingSenderExpiredTimer.Close();
                _signalingSenderExpiredTimer.Dispose();
            }
            SignalingReceiverManager.Instance.CloseAll("DisconnectDevice");
            RdpTcpProxyServer.Instance.ActiveClose("DisconnectDevice");
            this.StopStreamingServer();
            return true;
        }
        /// <summary>
        /// Logs out and resets session state. Stopping the UI state and watchdog, and disabling
        /// wake-on-LAN, start first on background tasks, so they run even when there is no
        /// connector or link name. The native logout is sent, then the server Logout command.
        /// Whatever happens, the finally clears the link name and secrets, restores the default
        /// server and STUN addresses, stops the connector and then waits for both tasks. An
        /// exception is logged and rethrown after that cleanup.
        /// </summary>
        public async Task LogoutCommand()
        {
            Task stop_watch_dog_tsk = null;
            Task wow_tsk = null;
            try
            {
                stop_watch_dog_tsk = Task.Run(() =>
                {
                    RecoveryManager.Instance.UpdateUiState(false);
                    Instance.StopServiceAgentWatchDog(string.Empty);
                });
                wow_tsk = Task.Run(() =>
                {
                    WowDisable();
                });
                if (_connector == null)
                {
                    LogDebug("LogoutCommand: connector is null");
                    return;
                }

                // Without a link name there is no registration to log out from, but the finally
                // still runs the full reset.
                if (current_linkName == string.Empty || current_linkName == null)
                {
                    LogDebug("LogoutCommand: no linkName");
                    return;
                }
                LogDebug("Use ZA_CMD_CPP : Logout");
                ZaCmdFunc((int)ZaCmd.ZaLogout, za_cpp_target, "");
                byte[] reqContent = ZACommandWrapper.Connectivity.ZAJsonSerializer.ToJSONbin<ZACommandWrapper.Connectivity.LogoutRequest>(new ZACommandWrapper.Connectivity.LogoutRequest(current_linkName));
                var pr = await _connector.SendZACommand(ZACommandWrapper.Connectivity.ReqCommand.Logout, _cusid, "Server", reqContent, "resvered", "resvered");
                if (pr.ReturnCode == ZACommandWrapper.ProtocolErrorCode.ERR_SUCCESS)
                {
                    ZACommandWrapper.Connectivity.LogoutResponse logoutResp = ZACommandWrapper.Connectivity.ZAJsonSerializer.DeserializeJSonbin<ZACommandWrapper.Connectivity.LogoutResponse>(pr.DataContent);
                    LogCritical("Logout Command retstring =" + pr.ResponseString);
                    LogDebug("logoutResp.result =" + logoutResp.result.ToString());
                }
                else
                {
                    LogCritical("Logout ZA command failed!");
                }
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "LogoutCommand: Fatal exception occured");
                throw;
            }
            finally
            {
                // After this, a new RegisterCommand is needed before LoginCommand, because the
                // link hash is disposed and set to null.
                current_linkName = string.Empty;

                if (current_linkHash != null)
                {
                    current_linkHash.Dispose();
                    current_linkHash = null;
                }

                if (current_verificationCode != null)
                {
                    current_verificationCode.Dispose();
                    current_verificationCode = null;
                }

                if (_CurrentRegion == "CN" && string.IsNullOrEmpty(m_dbg_server))
                {
                    current_serverURL = Constants.zA_CN_baseUrl.AbsoluteUri;

                    current_stunserver = "203.0.113.10";
                }
                else if (string.IsNullOrEmpty(m_dbg_server))
                {
                    current_serverURL = Constants.zA_default_baseUrl.AbsoluteUri;

                    current_stunserver = "203.0.113.20";
                }
                else
                {
                    current_serverURL = m_dbg_server;
                    current_stunserver = "203.0.113.20";
                }

                // Stops the connector before waiting on the background tasks started at the top.
                this.StopConnector();
                wow_tsk?.Wait();
                stop_watch_dog_tsk?.Wait();
            }
        }
        /// <summary>
        /// Casts the int to BindingCommandType and forwards it, with _UUID, to the typed overload.
        /// Any exception is logged and yields the empty string.
        /// </summary>
        public async Task<string> BindingCommand(int command)
        {
            string result = string.Empty;

            try
            {
                result = await BindingCommand((ZACommandWrapper.Connectivity.BindingCommandType)command, _UUID);
            }
            catch (Exception ex)
            {
                LogFatalCritical(ex, "BindingCommand: Fatal exception occured!");
            }

            return result;
        }
    }
}
