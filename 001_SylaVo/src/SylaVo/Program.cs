/*
 * Loads extension configs when the first instance is constructed, then upgrades macro-key settings
 * before dial settings and exits with code 1.
 */
using SylaVo.Manager;
using SylaVo.JsonStruct;

namespace SylaVo
{
    class Program
    {
        static int Main(string[] args)
        {
            SettingUpgradeManager sm = new SettingUpgradeManager();
            sm.UpgradeMacrokeySetting();
            sm.UpgradeDialSetting();
            return 1;
        }

    }
}
