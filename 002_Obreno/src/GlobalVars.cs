using System;
using System.IO;

namespace Obreno
{
    /// <summary>
    /// What the whole program shares: the place-name data, the window's view model, the splitter
    /// for extension lists and the folder for temporary files.
    /// </summary>
    public class GlobalVars
    {
        private static readonly GlobalVars m_instance = new GlobalVars();
        private RefPointBase m_refPointBase;

        public static GlobalVars Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// Loaded from RefPoint.csv beside the program on first use.
        /// </summary>
        public RefPointBase TheRefPointBase
        {
            get
            {
                if (m_refPointBase == null)
                {
                    m_refPointBase = new RefPointBase(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RefPoint.csv"));
                }
                return m_refPointBase;
            }
        }

        public WindowViewModel TheWindowViewModel { get; set; }

        /// <summary>
        /// Splits a list such as "JPG, ARW  MP4" at spaces and commas, leaving out empty entries.
        /// </summary>
        public string[] StringSplitter(string i_text)
        {
            return i_text.Split(new char[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// A folder of its own under the user's temporary folder, created on first use.
        /// </summary>
        public string TempDir
        {
            get
            {
                string dir = Path.Combine(Path.GetTempPath(), "Obreno");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
