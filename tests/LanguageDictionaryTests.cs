/*
 * Loads the Chinese and English XAML resource dictionaries from the test output folder and checks
 * that they define the same keys and name each other's language.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MM433固件升级软件.Tests
{
    public class LanguageDictionaryTests
    {
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Groups each top-level element's text under its x:Key, so a repeated key becomes a single
        /// group that keeps every entry.
        /// </summary>
        private static ILookup<string, string> Read(string file)
        {
            return XDocument.Load(Path.Combine(AppContext.BaseDirectory, file)).Root.Elements()
                .ToLookup(e => (string)e.Attribute(Xaml + "Key"), e => e.Value);
        }

        [Fact]
        public void BothLanguagesHoldTheSameKeysAndEveryStatusKey()
        {
            var chn = Read("chn.xaml");
            var eng = Read("eng.xaml");
            string[] statusKeys = { "deviceConnected", "deviceDisconnected", "notice2", "notice4", "notice5", "notice6",
                "error3", "error4", "error5", "error6", "error7", "error8", "error9", "error10" };

            // Sorting both key lists lets the files list their keys in any order.
            Assert.Equal(chn.Select(g => g.Key).OrderBy(k => k), eng.Select(g => g.Key).OrderBy(k => k));
            Assert.All(statusKeys, key => Assert.True(chn.Contains(key), key));
            // Single also fails if the "language" key is repeated.
            Assert.Equal("English", chn["language"].Single());
            Assert.Equal("简体中文", eng["language"].Single());
        }
    }
}
