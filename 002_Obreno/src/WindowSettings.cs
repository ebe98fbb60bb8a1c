using System;
using System.Windows;
using System.Windows.Controls;
using System.Media;
using Microsoft.VisualBasic;
using System.Windows.Threading;

namespace Obreno
{
    /// <summary>
    /// Persist window placement details to application settings
    /// </summary>
    [Serializable]
    public class WindowSettings
    {
        /// <summary>
        /// size and position, and each row and column size.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Confirm_ values belong to the confirmation window and are kept apart from the main
        /// window's size and position.
        /// </summary>
        public double Confirm_Width { get; set; }
        public double Confirm_Height { get; set; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Confirm_Left { get; set; }
        public double Confirm_Top { get; set; }
        /// <summary>
        /// A new instance leaves every double at zero, so zero can mean never saved.
        /// </summary>
        public double Row0Height { get; set; }
        public double Row2Height { get; set; }
        public double Column0Width { get; set; }
        public double Column2Width { get; set; }
        /// <summary>
        /// Null until assigned, because a new instance sets no default, so readers must handle null
        /// as well as an empty path.
        /// </summary>
        public string LastLoadGPX { get; set; }
    }
}
