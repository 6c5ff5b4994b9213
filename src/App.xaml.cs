/*
 * Loads one language resource dictionary at startup and makes it the application's only merged
 * dictionary. The main window reads its status strings from that dictionary by key, and later
 * swaps it out to change language.
 */
using System;
using System.Windows;

namespace MM433固件升级软件
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            var lang = "chn.xaml";
            // lang starts as chn.xaml, so the switch always keeps the Chinese dictionary.
            switch (lang)
            {
                case "chn.xaml":
                    lang = "chn.xaml";
                    break;
                default:
                    lang = "eng.xaml";
                    break;
            }
            ResourceDictionary resource = new ResourceDictionary { Source = new Uri(lang, UriKind.Relative) };
            // Clearing first leaves exactly one dictionary at index 0, which language_Click
            // replaces later.
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(resource);
        }
    }
}
