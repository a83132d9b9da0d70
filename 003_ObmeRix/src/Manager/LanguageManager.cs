/*
 * Keeps the app's chosen culture in one static field and turns it into three things: the localized
 * string dictionary merged into the WPF application resources, a short language key saved to the
 * preference INI file, and the same key sent to the control panel. SetCurrentCultureInfo maps a
 * stored short code onto a culture and should run first; otherwise the other methods use the
 * system culture the field starts with. SetLanguageDictionary picks a resource file by the
 * culture's two-letter language, while GetCurrentCultureLanguageKey derives the key shared by the
 * INI write and the notification.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;

namespace ObmeRix.Manager
{
    class LanguageManager
    {
        /// <summary>
        /// Starts as the thread's current culture when the class is first used;
        /// SetCurrentCultureInfo replaces it with a culture from its own fixed list.
        /// </summary>
        public static CultureInfo currentCultureInfo = CultureInfo.CurrentCulture;

        public static void SetLanguageDictionary()
        {
            LogManager.Log("[ObmeRix] SetLanguageDictionary start");
            // Built fresh on each call, with no content until the switch below sets its Source.
            ResourceDictionary dict = new ResourceDictionary();
            // The culture name in lowercase, for example zh-TW becomes zh-tw, so it can be
            // compared with the lowercase region names below.
            string cultureInfo = currentCultureInfo.ToString().ToLower();
            // The language part alone, for example zh for both zh-TW and zh-CN; this value selects
            // the switch case.
            string culture = currentCultureInfo.TwoLetterISOLanguageName.ToLower();
            LogManager.Log($"cultureInfo: {cultureInfo}");
            LogManager.Log($"cultureInfo.TwoLetterISOLanguageName: {culture}");

            // Example: after SetCurrentCultureInfo("tw") the culture is zh-TW, so the two-letter
            // name is zh and the lowercased name is zh-tw, and the Traditional Chinese file is
            // chosen.
            switch (culture)
            {
                case "zh":
                    // Only the Taiwan, Hong Kong and Macau names get the Traditional file; any
                    // other Chinese name, such as zh-cn, zh-sg or neutral zh, falls to Simplified.
                    if ((cultureInfo == "zh-tw") || (cultureInfo == "zh-hk") || (cultureInfo == "zh-mo"))
                    {
                        dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.TraditionalChinese.xaml", UriKind.RelativeOrAbsolute);
                        LogManager.Log("SetLanguageDictionary: TraditionalChinese");
                    }
                    else
                    {
                        dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.SimplifiedChinese.xaml", UriKind.RelativeOrAbsolute);
                        LogManager.Log("SetLanguageDictionary: SimplifiedChinese");
                    }
                    break;
                case "nl":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Dutch.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Dutch");
                    break;
                case "fr":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.French.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: French");
                    break;
                case "de":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.German.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: German");
                    break;
                case "id":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Indonesian.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Indonesian");
                    break;
                case "it":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Italian.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Italian");
                    break;
                case "ja":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Japanese.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Japanese");
                    break;
                case "ko":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Korean.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Korean");
                    break;
                case "pl":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Polish.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Polish");
                    break;
                case "ro":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Romanian.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Romanian");
                    break;
                case "ru":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Russian.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Russian");
                    break;
                case "es":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Spanish.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Spanish");
                    break;
                case "sv":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Swedish.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Swedish");
                    break;
                case "th":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Thai.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Thai");
                    break;
                case "tr":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Turkish.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Turkish");
                    break;
                case "uk":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Ukrainian.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Ukrainian");
                    break;
                case "vi":
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.Vietnamese.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: Vietnamese");
                    break;
                // Every language not listed above lands here. That includes en, and also pt, which
                // GetCurrentCultureLanguageKey distinguishes but which has no dictionary of its
                // own.
                default:
                    dict.Source = new Uri("pack://application:,,,/ObmeRix;component/Resource/Language/StringResources.EditedEnglish.xaml", UriKind.RelativeOrAbsolute);
                    LogManager.Log("SetLanguageDictionary: default English");
                    break;
            }
            // Adds the dictionary without removing an earlier language dictionary, so a second
            // call leaves both loaded; WPF searches merged dictionaries from last to first, so the
            // newest one wins for keys they share.
            Application.Current.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// Codes are matched exactly and case-sensitively, and several are country codes rather
        /// than language codes, such as jp, kr, se, vn and cn. Anything unmatched, including null
        /// or JP, falls to English.
        /// </summary>
        public static void SetCurrentCultureInfo(string languageCode)
        {
            switch (languageCode)
            {
                case "tw":
                    currentCultureInfo = CultureInfo.GetCultureInfo("zh-TW");
                    LogManager.Log("SetCurrentCultureInfo: TraditionalChinese");
                    break;
                // zh-CN lowercases to zh-cn, so SetLanguageDictionary picks Simplified Chinese and
                // the language key is zh-CN.
                case "cn":
                    currentCultureInfo = CultureInfo.GetCultureInfo("zh-CN");
                    LogManager.Log("SetCurrentCultureInfo: SimplifiedChinese");
                    break;
                case "nl":
                // Regional variants collapse to the neutral culture, so be-nl and nl give the same
                // culture name nl, and hence the same dictionary and key.
                case "be-nl":
                    currentCultureInfo = CultureInfo.GetCultureInfo("nl");
                    LogManager.Log("SetCurrentCultureInfo: Dutch");
                    break;
                case "fr":
                case "be-fr":
                case "ca-fr":
                case "ch-fr":
                    currentCultureInfo = CultureInfo.GetCultureInfo("fr");
                    LogManager.Log("SetCurrentCultureInfo: French");
                    break;
                case "de":
                case "ch-de":
                    currentCultureInfo = CultureInfo.GetCultureInfo("de");
                    LogManager.Log("SetCurrentCultureInfo: German");
                    break;
                case "id":
                    currentCultureInfo = CultureInfo.GetCultureInfo("id");
                    LogManager.Log("SetCurrentCultureInfo: Indonesian");
                    break;
                case "it":
                case "ch-it":
                    currentCultureInfo = CultureInfo.GetCultureInfo("it");
                    LogManager.Log("SetCurrentCultureInfo: Italian");
                    break;
                case "jp":
                    currentCultureInfo = CultureInfo.GetCultureInfo("ja");
                    LogManager.Log("SetCurrentCultureInfo: Japanese");
                    break;
                case "kr":
                    currentCultureInfo = CultureInfo.GetCultureInfo("ko");
                    LogManager.Log("SetCurrentCultureInfo: Korean");
                    break;
                case "pl":
                    currentCultureInfo = CultureInfo.GetCultureInfo("pl");
                    LogManager.Log("SetCurrentCultureInfo: Polish");
                    break;
                case "ro":
                    currentCultureInfo = CultureInfo.GetCultureInfo("ro");
                    LogManager.Log("SetCurrentCultureInfo: Romanian");
                    break;
                case "ru":
                // ua maps to Russian; only the full code ua-ua selects Ukrainian further down.
                case "ua":
                    currentCultureInfo = CultureInfo.GetCultureInfo("ru");
                    LogManager.Log("SetCurrentCultureInfo: Russian");
                    break;
                case "es":
                // mx also yields neutral es, so GetCurrentCultureLanguageKey returns es for it and
                // never es-MX.
                case "mx":
                    currentCultureInfo = CultureInfo.GetCultureInfo("es");
                    LogManager.Log("SetCurrentCultureInfo: Spanish");
                    break;
                case "se":
                    currentCultureInfo = CultureInfo.GetCultureInfo("sv");
                    LogManager.Log("SetCurrentCultureInfo: Swedish");
                    break;
                case "th":
                    currentCultureInfo = CultureInfo.GetCultureInfo("th");
                    LogManager.Log("SetCurrentCultureInfo: Thai");
                    break;
                case "tr":
                    currentCultureInfo = CultureInfo.GetCultureInfo("tr");
                    LogManager.Log("SetCurrentCultureInfo: Turkish");
                    break;
                // uk has the two-letter name uk, which selects both the Ukrainian dictionary and
                // the key uk.
                case "ua-ua":
                    currentCultureInfo = CultureInfo.GetCultureInfo("uk");
                    LogManager.Log("SetCurrentCultureInfo: Ukrainian");
                    break;
                case "vn":
                    currentCultureInfo = CultureInfo.GetCultureInfo("vi");
                    LogManager.Log("SetCurrentCultureInfo: Vietnamese");
                    break;
                default:
                    // Neutral en has the two-letter name en, which gets the default English
                    // dictionary and the key en.
                    currentCultureInfo = CultureInfo.GetCultureInfo("en");
                    LogManager.Log("SetCurrentCultureInfo: default English");
                    break;
            }
        }

        /// <summary>
        /// Logs how many dictionaries the given collection holds and the Source of each; a
        /// dictionary built without a Source logs an empty value.
        /// </summary>
        public static void PrintDictionaryInfo(Collection<ResourceDictionary> collection)
        {
            LogManager.Log($"[ObmeRix] MergedDictionaries resource count = {collection.Count}");
            foreach (ResourceDictionary rd in collection)
            {
                LogManager.Log($"[ObmeRix] dictionary: {rd.Source}");
            }
        }

        /// <summary>
        /// Turns the current culture into the key written to the INI file and sent to the control
        /// panel. Chinese, Portuguese and Spanish keep a region where the exact culture name calls
        /// for it; every other language gives its two-letter name.
        /// </summary>
        public static string GetCurrentCultureLanguageKey()
        {
            string langKey;
            switch (currentCultureInfo.TwoLetterISOLanguageName) {
                case "zh":
                    // Exact, case-sensitive name match: zh-CN and zh-SG give zh-CN, and any other
                    // Chinese culture, such as zh-TW, zh-HK or neutral zh, gives zh-TW.
                    if (currentCultureInfo.ToString() == "zh-CN" || currentCultureInfo.ToString() == "zh-SG") {
                        langKey = "zh-CN";
                    }
                    else {
                        langKey = "zh-TW";
                    }
                    break;
                // SetCurrentCultureInfo maps no code to Portuguese, so this case is reached only
                // from the field's starting culture.
                case "pt":
                    if (currentCultureInfo.ToString() == "pt-BR")
                    {
                        langKey = "pt-BR";
                    }
                    else
                    {
                        langKey = "pt";
                    }
                    break;
                case "es":
                    // es-MX is reached only from the starting culture, since the mx code maps to
                    // neutral es.
                    if (currentCultureInfo.ToString() == "es-MX")
                    {
                        langKey = "es-MX";
                    }
                    else
                    {
                        langKey = "es";
                    }
                    break;
                default:
                    // For example, de gives de, uk gives uk and en gives en.
                    langKey = currentCultureInfo.TwoLetterISOLanguageName;
                    break;
            }
            return langKey;
        }

        /// <summary>
        /// Stores the key in section Info, key Language, of the preference INI file held in
        /// GlobalVariable.prefIni.
        /// </summary>
        public static void WriteSettingForLanguagePreference()
        {
            GlobalVariable.prefIni.IniWriteValue("Info", "Language",
                GetCurrentCultureLanguageKey());
        }

        public static void NotifyControlPanelLanguageChange()
        {
            string langKey = GetCurrentCultureLanguageKey();
            // Sends the key, tagged with the Language_change function id, to the target named by
            // Utility.ControlPanelClassName; the result from the out parameter is discarded.
            Utility.SendMessageTimeoutWithResult(Utility.ControlPanelClassName,
                (int)Utility.AgentFunctionId.Language_change,
                langKey,
                out _);
            // Logged after the send, so the entry appears once the call has returned.
            LogManager.Log($"NotifyControlPanelLanguageChange:{langKey}");
        }
    }
}
