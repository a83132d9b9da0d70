using NetFwTypeLib;
using BRIVERIA.Galteno.Logger;
using System;
using System.Diagnostics;
namespace BRIVERIA.Galteno.Common
{
    public class FirewallHelper : GaltenoLog
    {
        private static string _className = nameof(FirewallHelper);

        private static string _ruleName = "LinkToMyBRIVERIA-RDP-";

        private static string _groupName = "LinkToMyBRIVERIA-RDP";

        /// <summary>
        /// Add a rule to allow inbound traffic for a specified tcp port
        /// Return false just means cannot allow binding on the port, because a failure WON'T stop remote desktop connection.
        /// </summary>
        /// <param name="port">tcp port</param>
        public static bool AddRuleAllowTcpInPort(int port)
        {
            bool ret = false;
            try
            {
                INetFwPolicy2 manager = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

                string ruleName = _ruleName + port.ToString();
                foreach (INetFwRule2 rule in manager.Rules)
                {
                    if (rule.Name == ruleName)
                    {
                        return true;
                    }
                }

                INetFwRule2 newRule = (INetFwRule2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                newRule.Name = ruleName;
                newRule.Grouping = _groupName;
                newRule.ApplicationName = Process.GetCurrentProcess().MainModule.FileName;
                newRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                newRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                newRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                newRule.LocalPorts = port.ToString();
                newRule.Enabled = true;
                newRule.Profiles = (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE | (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC;

                manager.Rules.Add(newRule);

                ret = true;
            }
            catch (Exception ex)
            {
                LogDebugStatic(ex, _className, "AddRuleAllowTcpInPort() -> Error occurs.");
            }

            return ret;
        }

        /// <summary>
        /// Remove the rule that allows inbound traffic for a specified tcp port
        /// Return false just means cannot disallow binding on the port, because a failure WON'T stop remote desktop connection.
        /// </summary>
        /// <param name="port">tcp port</param>
        public static bool RemoveRuleAllowTcpInPort(int port)
        {
            bool ret = false;
            try
            {
                INetFwPolicy2 manager = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

                string ruleName = _ruleName + port.ToString();
                manager.Rules.Remove(ruleName);

                ret = true;
            }
            catch (Exception ex)
            {
                LogDebugStatic(ex, _className, "RemoveRuleAllowTcpInPort() -> Error occurs.");
            }

            return ret;
        }
    }
}
