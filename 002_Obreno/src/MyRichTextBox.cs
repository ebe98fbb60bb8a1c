namespace Obreno
{
    using System;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;

    /// <summary>
    /// The rich text box of NyMacroEditor. Copy puts the text that CopyThat gives on the
    /// clipboard, so a copied macro element comes out as its "%" code.
    /// </summary>
    public class MyRichTextBox : RichTextBox
    {
        /// <summary>
        /// Typed text such as "%Y" that NyMacroEditor would show as a macro element.
        /// </summary>
        private static readonly Regex m_typedMacro = new Regex("%[YymdHMSwWkloeLV]");

        public event Func<string> CopyThat;

        public MyRichTextBox()
        {
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, Copy_Executed_));
        }

        private void Copy_Executed_(object sender, ExecutedRoutedEventArgs e)
        {
            if (CopyThat != null)
            {
                Clipboard.SetText(CopyThat());
            }
            e.Handled = true;
        }

        /// <summary>
        /// True when the text holds a macro code typed as plain characters, not yet an element.
        /// </summary>
        public bool ContainsMacro()
        {
            return m_typedMacro.IsMatch(new TextRange(Document.ContentStart, Document.ContentEnd).Text);
        }
    }
}
