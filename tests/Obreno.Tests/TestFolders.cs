using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obreno.Tests
{
    /// <summary>
    /// Fresh folders under one temporary folder of this run; Obreno's settings and copy history
    /// go there too, through XDG_CONFIG_HOME, the application data folder here.
    /// </summary>
    public static class TestFolders
    {
        private static readonly string m_base = Path.Combine(Path.GetTempPath(), "obreno-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", New("config"));
        }

        public static string New(string i_name)
        {
            string dir = Path.Combine(m_base, i_name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}

namespace Obreno.Tests
{
    public static class TestModel
    {
        /// <summary>
        /// A window model, made the one in GlobalVars, with one enabled rule.
        /// </summary>
        public static WindowViewModel New(string i_extensions, string i_outname)
        {
            var model = new WindowViewModel();
            GlobalVars.Instance.TheWindowViewModel = model;
            model.Copiers.Add(new CopierViewModel { ParentViewModel = model, Name = "rule", IsCopyEnable = true, ExtensionsText = i_extensions, Outname = i_outname });
            return model;
        }

        /// <summary>
        /// A card folder with the files given (paths relative to it), each dated i_date.
        /// </summary>
        public static string Card(DateTime i_date, params string[] i_files)
        {
            string root = TestFolders.New("card") + Path.DirectorySeparatorChar;
            foreach (string file in i_files)
            {
                string path = Path.Combine(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "content of " + file);
                File.SetLastWriteTime(path, i_date);
            }
            return root;
        }
    }
}
