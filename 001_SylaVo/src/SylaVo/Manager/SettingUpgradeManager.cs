/*
 * Upgrades the user's macro-key and dial settings files in place. The static constructor first
 * loads each extension's config.json into a shared list; each upgrade method then reads matching
 * files from the settings folder, renames old After Effects names, copies path, get, set and
 * related fields from the function matching each entry's type and function, and overwrites the
 * file with compact JSON. The macro-key pass also adds pages from the default template, while the
 * dial pass trims entry counts and moves the setting-wide single mode onto each page.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using Newtonsoft.Json;
using SylaVo.JsonStruct;

namespace SylaVo.Manager
{
    class SettingUpgradeManager
    {
        /// <summary>
        /// Filled once by the static constructor and only read by the upgrade methods, with one
        /// Config per extension folder that has a config.json.
        /// </summary>
        static List<Config> config_list = new List<Config>();
        /// <summary>
        /// Runs before the first instance is created, so both upgrade methods see the loaded list.
        /// Each immediate subfolder of Extensions is searched for a file named exactly config.json,
        /// whose top-level array becomes the Function list while the folder name becomes the config
        /// name.
        /// </summary>
        static SettingUpgradeManager()
        {
            DirectoryInfo di = new DirectoryInfo(GlobalVariable.appExeFolderPath + GlobalVariable.extensionFolderPath);
            foreach (DirectoryInfo extensionFolder in di.GetDirectories())
            {
                // At most one file per folder can match, since file names within a folder are
                // unique.
                foreach (FileInfo fi_extension in extensionFolder.GetFiles().Where(f => f.Name.Equals(@"config.json")))
                {
                    using (StreamReader sr = new StreamReader(fi_extension.FullName))
                    {
                        LogManager.Log(String.Format("Parsing {0} from {1}...", fi_extension.Name, extensionFolder.Name));
                        List<Function> function_list = JsonConvert.DeserializeObject<List<Function>>(sr.ReadToEnd());
                   
                        Config c = new Config(extensionFolder.Name, function_list);
                        config_list.Add(c);
                    }
                }
            }

            LogManager.Log(String.Format("Extension total counts:{0}", config_list.Count));
        }

        /// <summary>
        /// Reads each settings file whose name contains MacroKeySetting; a file whose name also
        /// contains default becomes the template (the last one read wins) and is not rewritten,
        /// while every other file is upgraded and saved back.
        /// </summary>
        public void UpgradeMacrokeySetting()
        {
            Dictionary<FileInfo, MacroKeySetting> dict_file_setting = new Dictionary<FileInfo, MacroKeySetting>();
            MacroKeySetting MacroKeySettingDefaultTemplate = null;

            DirectoryInfo di = new DirectoryInfo(GlobalVariable.appExeFolderPath + GlobalVariable.settingFolderPath);
            foreach (FileInfo fi_macrokey in di.GetFiles().Where(f => f.Name.Contains(@"MacroKeySetting")))
            {
                using (StreamReader sr = new StreamReader(fi_macrokey.FullName))
                {
                    if (fi_macrokey.Name.Contains(@"default"))
                    {
                        // continue keeps the template out of the files to rewrite; the using block
                        // still closes the reader.
                        MacroKeySettingDefaultTemplate = JsonConvert.DeserializeObject<MacroKeySetting>(sr.ReadToEnd());
                        continue;
                    }

                    LogManager.Log(String.Format("Update {0}...", fi_macrokey.Name));
                    MacroKeySetting ms = JsonConvert.DeserializeObject<MacroKeySetting>(sr.ReadToEnd());

                    dict_file_setting.Add(fi_macrokey, ms);
                }
            }

            foreach (var element in dict_file_setting)
            {
                #region Upgrade Setting File
                foreach (JsonStruct.page p in element.Value.pages)
                {
                    // Exact, case-sensitive match against the old names, e.g. a page named
                    // "AfterEffects" becomes "After Effects" so the template comparison below sees
                    // the current name.
                    if (GlobalVariable.AE_oldName.Contains(p.name))
                    {
                        p.name = GlobalVariable.AE_newName;
                    }

                    // Removals are collected and applied after the loop, because removing from
                    // p.elements while enumerating it would throw.
                    List<JsonStruct.element> deleted_function_list = new List<JsonStruct.element>();
                    foreach (JsonStruct.element e in p.elements)
                    {
                        if (GlobalVariable.AE_oldName.Contains(e.type))
                        {
                            e.type = GlobalVariable.AE_newName;
                        }

                        // Config and function lookups are exact and case-sensitive, and the first
                        // match wins.
                        Config c = config_list.FirstOrDefault(cfg => cfg.name.Equals(e.type));
                        if (c != null)
                        {
                            Function f = c.functionlist.FirstOrDefault(fn => fn.function.Equals(e.function));
                            if (f != null)
                            {
                                // Overwrites every extension field, with null where the Function
                                // lacks a value, which is then written as "".
                                e.path = f.dllpath;
                                e.get = f.get;
                                e.set = f.set;
                                e.min = f.min;
                                e.max = f.max;
                                e.getmin = f.getmin;
                                e.getmax = f.getmax;
                                e.dial = f.dial;
                                e.scroll = f.scroll;
                                e.icon = f.icon;
                                e.unit = f.unit;
                            }
                            else
                            {
                                LogManager.Log(String.Format("Get function fail: {0}-{1}", e.type, e.function));
                                // An element whose extension exists but no longer declares its
                                // function is dropped from the page; an element whose extension is
                                // missing stays, without extension fields copied in.
                                deleted_function_list.Add(e);
                            }
                        }
                        else
                        {
                            LogManager.Log(String.Format("Get config fail: {0}-{1}", e.type, e.function));
                        }

                    }

                    p.elements.RemoveAll(x => deleted_function_list.Contains(x));

                }
                #endregion

                // Template pages whose names, ignoring case, are absent from this file, e.g.
                // template {Photoshop, After Effects} against file {photoshop} yields only After
                // Effects; Except also drops repeated template names.
                List<page> new_pages = MacroKeySettingDefaultTemplate.pages.Except(element.Value.pages, new pageComparer()).ToList();
                if (new_pages.Count != 0)
                {
                    element.Value.pages.AddRange(new_pages);
                }

                // StreamWriter truncates an existing file, so the file is fully replaced by the
                // serialized setting on one line.
                using (StreamWriter sw = new StreamWriter(Path.Combine(element.Key.DirectoryName, element.Key.Name)))
                {
                    sw.WriteLine(JsonConvert.SerializeObject(element.Value));
                }
            }
        }

        /// <summary>
        /// Upgrades each settings file whose name contains DialSetting but not default; unlike the
        /// macro-key pass, it adds no template pages and logs unmatched functions without removing
        /// their entries.
        /// </summary>
        public void UpgradeDialSetting()
        {
            Dictionary<FileInfo, DialSetting> dict_file_setting = new Dictionary<FileInfo, DialSetting>();

            DirectoryInfo di = new DirectoryInfo(GlobalVariable.appExeFolderPath + GlobalVariable.settingFolderPath);
            foreach (FileInfo fi_dial in di.GetFiles().Where(f => f.Name.Contains(@"DialSetting") && !f.Name.Contains(@"default")))
            {
                LogManager.Log(String.Format("Update {0}...", fi_dial.Name));
                using (StreamReader sr = new StreamReader(fi_dial.FullName))
                {
                    DialSetting ds = JsonConvert.DeserializeObject<DialSetting>(sr.ReadToEnd());
                    for (int i = 0; i < ds.pages.Count; i++)
                    {
                        //2019/8/29 limit max count to 8.
                        if (ds.pages[i].contents.Count > 8)
                        {
                            // Keeps the first eight entries: with 11 entries, RemoveRange(8, 3)
                            // drops indexes 8 to 10.
                            ds.pages[i].contents.RemoveRange(8, ds.pages[i].contents.Count - 8);
                        }
                        //2019/8/29 limit INCA max count to 7.
                        for (int c = 0; c < ds.pages[i].contents.Count; c++)
                        {
                            // A Group entry keeps its first seven nested items the same way, e.g.
                            // nine items give RemoveRange(7, 2).
                            if (ds.pages[i].contents[c].type.Equals("Group") &&
                                ds.pages[i].contents[c].contents.Count > 7)
                            {
                                ds.pages[i].contents[c].contents.RemoveRange(7, ds.pages[i].contents[c].contents.Count - 7);
                            }
                        }

                        // The setting-wide singlemode is copied onto every page as "1" when it
                        // equals "1" and as "0" for any other non-empty value; an empty or missing
                        // value leaves each page's own singlemode, which is "0" when absent on
                        // read.
                        if (!String.IsNullOrEmpty(ds.singlemode))
                        {
                            if (ds.singlemode.Equals(@"1"))
                            {
                                ds.pages[i].singlemode = @"1";
                            }
                            else { ds.pages[i].singlemode = @"0";}
                        }
                    }
                     // Cleared once every page has its value, so the rewritten file keeps
                     // singlemode only per page.
                     ds.singlemode = @"";
                    dict_file_setting.Add(fi_dial, ds);
                }
            }

            foreach (var element in dict_file_setting)
            {
                #region Upgrade Setting File
                foreach (DialPage p in element.Value.pages)
                {
                    if (GlobalVariable.AE_oldName.Contains(p.name))
                    {
                        p.name = GlobalVariable.AE_newName;
                    }

                    foreach (Content content in p.contents)
                    {
                        if (GlobalVariable.AE_oldName.Contains(content.type))
                        {
                            content.type = GlobalVariable.AE_newName;
                        }

                        // Same exact lookup as for macro keys; when the extension is found but not
                        // the function, the entry stays without extension fields copied in.
                        Config c = config_list.FirstOrDefault(cfg => cfg.name.Equals(content.type));
                        if (c != null)
                        {
                            Function f = c.functionlist.FirstOrDefault(fn => fn.function.Equals(content.function));
                            if (f != null)
                            {
                                content.path = f.dllpath;
                                content.get = f.get;
                                content.set = f.set;
                                content.min = f.min;
                                content.max = f.max;
                                content.getmin = f.getmin;
                                content.getmax = f.getmax;
                                content.dial = f.dial;
                                content.icon = f.icon;
                                content.unit = f.unit;
                                // left and right are reset to empty lists whenever extension
                                // fields are copied in.
                                content.right = new List<int>();
                                content.left = new List<int>();
                            }
                            else
                            {
                                LogManager.Log(String.Format("Get function fail: {0}-{1}", content.type, content.function));
                            }
                        }
                        else
                        {
                            // With no extension named by type, the entry is treated as a
                            // container: its own left and right are cleared and each nested item
                            // is matched by its own type and function, while items with no
                            // matching extension or function get nothing copied in.
                            content.right = new List<int>();
                            content.left = new List<int>();

                            // A null contents list is treated as empty.
                            foreach (InnerContents inner in content.contents ?? Enumerable.Empty<InnerContents>())
                            {
                                c = config_list.FirstOrDefault(cfg => cfg.name.Equals(inner.type));
                                if (c == null)
                                {
                                    continue;
                                }

                                Function f = c.functionlist.FirstOrDefault(fn => fn.function.Equals(inner.function));
                                if (f != null)
                                {
                                    inner.path = f.dllpath;
                                    inner.get = f.get;
                                    inner.set = f.set;
                                    inner.min = f.min;
                                    inner.max = f.max;
                                    inner.getmin = f.getmin;
                                    inner.getmax = f.getmax;
                                    inner.dial = f.dial;
                                    inner.icon = f.icon;
                                    inner.unit = f.unit;
                                    inner.right = new List<int>();
                                    inner.left = new List<int>();
                                }
                            }

                        }
                    }

                    // Single contents get the same rename and lookup but no nested handling; a
                    // null list is skipped.
                    foreach (Content singlecontent in p.singlecontents ?? Enumerable.Empty<Content>())
                    {
                        if (GlobalVariable.AE_oldName.Contains(singlecontent.type))
                        {
                            singlecontent.type = GlobalVariable.AE_newName;
                        }
                        Config c = config_list.FirstOrDefault(cfg => cfg.name.Equals(singlecontent.type));
                        if (c != null)
                        {
                            Function f = c.functionlist.FirstOrDefault(fn => fn.function.Equals(singlecontent.function));
                            if (f != null)
                            {
                                singlecontent.path = f.dllpath;
                                singlecontent.get = f.get;
                                singlecontent.set = f.set;
                                singlecontent.min = f.min;
                                singlecontent.max = f.max;
                                singlecontent.getmin = f.getmin;
                                singlecontent.getmax = f.getmax;
                                singlecontent.dial = f.dial;
                                singlecontent.icon = f.icon;
                                singlecontent.unit = f.unit;
                                singlecontent.right = new List<int>();
                                singlecontent.left = new List<int>();
                            }
                            else
                            {
                                LogManager.Log(String.Format("Get function fail: {0}-{1}", singlecontent.type, singlecontent.function));
                            }

                        }
                    }
                }
                #endregion

                // Rewrites the file in place, as the macro-key pass does.
                using (StreamWriter sw = new StreamWriter(Path.Combine(element.Key.DirectoryName, element.Key.Name)))
                {
                    sw.WriteLine(JsonConvert.SerializeObject(element.Value));
                }
            }


        }
    }
}
