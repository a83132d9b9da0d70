// Example host of 002_TelsaNo: does the absent front-end agent's part, one verb per Core job.
using System;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using ZACommandWrapper.Connectivity;

namespace TelsaNo.Example
{
    // Account and status verbs: each calls one Core job.
    static partial class Verbs
    {
        static int Register(string cusid, string email, string ticket, string symbolicName, string callerName) => Core.Instance.RegisterCommand(cusid, email, ticket, symbolicName, callerName);

        static int Reregister(string callerName) => Core.Instance.RegisterCommand(callerName);

        static Task<bool> Login() => Core.Instance.LoginCommand(false);

        static int CheckAuthorization(string cusid) => Core.Instance.CheckAuthorizationCommand(cusid);

        static Task<bool> Capability(ClientCapability capability) => Core.Instance.UpdateCapability(capability);

        static Task Logout() => Core.Instance.LogoutCommand();

        static string Info(string request) => Core.Instance.GetInfo(request);

        static string LoginStatus() => Core.Instance.GetLoginStatus();

        static TimeSpan WaitTime() => Core.Instance.GetRandomWaitTime();

        static Task<bool> Reconnect() => Core.Instance.ReconnectAsync();

        static void ServerUrl(string url) => Core.Instance.UpdateServerUrl(url);

        static void Uuid(string uuid) => Core.Instance.SetUUIDCommand(uuid);

        static void SsnId(string ssnId) => Core.Instance.SetSSN_ID(ssnId);

        static int AgentStatus() => Core.Instance.CheckAgentStatus();

        static bool StopAgent() => Core.Instance.StopAgentStatus();

        // the target device of the jobs that reach another device (the device itself may be its own target)
        static Task<bool> CheckAlive(string cusid, string uuid) => Core.Instance.CheckConnectionAlive(Program.TargetInfo(cusid, uuid));
    }
}
