// Example host of 002_TelsaNo: does the absent front-end agent's part, one verb per Core job.
using System;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using ZACommandWrapper.Connectivity;

namespace TelsaNo.Example
{
    // Pairing, notification, target-device, wake-on-LAN and P2P verbs: each calls one Core job; <cusid> <uuid> name a target device.
    static partial class Verbs
    {
        static Task<string> Binding(int command, string uuid) => Core.Instance.BindingCommand((BindingCommandType)command, Guid.Parse(uuid));

        static Task<string> Rebinding(int command) => Core.Instance.BindingCommand(command);

        static Task<string> QueryBinding(string code) => Core.Instance.QueryBindingInformationCommand(code);

        static Task<string> Mapping(string uuid, int command) => Core.Instance.MappingCommand(uuid, command);

        static Task<string> QrTicket(string savePath, string fileName, int type) => Core.Instance.QrcodeGetTicketAsync(savePath, fileName, type);

        static string PairNewDevice(bool genCode) => Core.Instance.PairNewDeviceCommand(genCode);

        static void Vcode(string code) => Core.Instance.SetVcodeCommand(code);

        static Task<bool> Notify(string json) => Core.Instance.SendNotification(json);

        static Task<bool> Toast(string json) => Core.Instance.SendNotificationForUWP(json);

        static async Task<string> WsTicket() => (await Core.Instance.GetWebSocketTicket())?.Ticket ?? "none";

        static Task<bool> Signaling(string cusid, string uuid) => Core.Instance.StartSignaling(Program.TargetInfo(cusid, uuid), 0);

        static bool Disconnect(string cusid, string uuid) => Core.Instance.DisconnectDevice(Program.TargetInfo(cusid, uuid));

        static void Wkp(string wpk) => Core.Instance.Setwkp(wpk);

        static Task<bool> WowConfig(string uri, SleepMode mode) => Core.Instance.WowConfig(uri, mode);

        static Task<bool> WowWake(string cusid, string uuid) => Core.Instance.WowWake(Program.TargetInfo(cusid, uuid));

        static Task<int> WowVerify(string record) => Core.Instance.WOWVerify(record);

        static Task<int> WowVerifyLink(string link, string record) => Core.Instance.WOWVerify(link, record);

        static bool WowDisable() => Core.Instance.WowDisable();

        static bool ResumeFlag() => Core.Instance.GetResumePowerStateFlag();

        static void Recovery(string json) => Core.Instance.ReadRecoverySettingJson(json);

        static async Task<string> Thumbnails(int dimension, string path)
        {
            var result = await Core.Instance.StartDownloadThumbnailTask(Core.Instance.CreateTransferThumbnailTask(), new[] { path }, dimension, null);
            return $"result {result.FileManagerResult}, {result.ThumbnailReturnInfos.Length} thumbnail(s)";
        }
    }
}
