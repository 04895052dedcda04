using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace CyveTro.Tests
{
    public class StartTests
    {
        // WPF loads the page that App.xaml starts from CyveTro.g.resources, under its lower-case
        // name with .baml for .xaml; without it the program stops at start.
        [Fact]
        public void ThePageAppXamlStartsIsCompiledIntoTheProgram()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!System.IO.File.Exists(Path.Combine(root, "CyveTro.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string startupUri = (string)XDocument.Load(Path.Combine(root, "CyveTro", "src", "App.xaml")).Root.Attribute("StartupUri");

            var exe = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyveTro.exe"));
            using (var reader = new ResourceReader(exe.GetManifestResourceStream("CyveTro.g.resources")))
            {
                var names = reader.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).ToList();
                Assert.Contains(Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant(), names);
            }
        }
    }
}
