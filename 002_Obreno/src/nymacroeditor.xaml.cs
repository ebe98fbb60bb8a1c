using System.Windows;

namespace Obreno
{
    /// <summary>
    /// Resource dictionary for nymacroeditor.xaml
    /// </summary>
    public partial class NyMacroEditorResource : ResourceDictionary
    {
        public NyMacroEditorResource()
        {
        }
    }
}
