/*
 * Edits a macro string in which "%" followed by a key letter stands for a field. Each known field
 * is shown as an inline element from NyMacroEditorResource, and everything else as text. Encode_
 * turns MacroText into a new FlowDocument, and DecodeS2E_ walks a range of the document back into
 * macro form. Each text change decodes the whole document into MacroText. The document is rebuilt
 * from MacroText on Loaded, through EncodeMacro, and on focus loss or a mouse press when
 * ContainsMacro is true.
 */
namespace Obreno
{
    using System;
    using System.Globalization;// CultureInfo
    using System.Text;// StringBuild
    using System.Windows;// Control
    using System.Windows.Controls;// Control
    using System.Windows.Documents;// FlowDocument
    using System.Windows.Controls.Primitives;// TextChangedEventArgs
    using System.Windows.Input;// Mouse操作
    using System.Windows.Media;// Brush,RichTextBoxなど

    public class NyMacroEditor : Control
    {
        /// <summary>
        /// Shared by all editors and built once in the static constructor.
        /// </summary>
        static NyMacroEditorResource m_resources;
        
        public static readonly DependencyProperty MacroTextProperty = DependencyProperty.Register(
            nameof(MacroText), typeof(string), typeof(NyMacroEditor),
            new UIPropertyMetadata("", OnMacroTextChanged));// 保存や外に読ませる

        private MyRichTextBox m_richTextBox;
        private TextBlock     m_testText;

        static NyMacroEditor()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NyMacroEditor), new FrameworkPropertyMetadata(typeof(NyMacroEditor)));
            m_resources = new NyMacroEditorResource();
            m_resources.InitializeComponent();
        }

        public NyMacroEditor()
        {
            this.Loaded += NyMacroEditor_Loaded_;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template must provide MacroRichTextBox as a MyRichTextBox, since its handlers
            // are attached right after.
            this.m_richTextBox = Template.FindName("MacroRichTextBox", this) as  MyRichTextBox;
            this.m_richTextBox.TextChanged += this.RichTextBox_TextChanged_;
            // DecodeSelection_ is handed to CopyThat to supply the selected range in macro form.
            this.m_richTextBox.CopyThat += this.DecodeSelection_;
            this.m_richTextBox.AllowDrop = false;
            this.m_richTextBox.LostFocus += this.m_richTextBox_LostFocus;
            this.m_richTextBox.PreviewMouseDown += this.M_richTextBox_PreviewMouseDown;
            // TestText mirrors MacroText after each change.
            this.m_testText = Template.FindName("TestText", this) as TextBlock;
        }

        private void M_richTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var containsMacro = this.m_richTextBox.ContainsMacro();// macro選択ポイントチェック
            // Typed text such as "%d" decodes to "%d" in MacroText, so re-encoding turns it into
            // the day element.
            if (containsMacro)
            {
                this.Encode_Macro_();
                // Marked handled, so the rich text box does not process this press after the
                // rebuild.
                e.Handled = true;
            }
        }

        private void m_richTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            bool containsMacro = this.m_richTextBox.ContainsMacro();// マクロ表示
            if (containsMacro)
            {
                this.Encode_Macro_();
            }
        }

        private UIElement GetInlineUI_sub_(char key)
        {
            // 'w' and 'W' both map to weekI; any other letter yields null.
            if (key == 'Y') return m_resources["YearI"] as UIElement;
            if (key == 'y') return m_resources["yearI"] as UIElement;
            if (key == 'm') return m_resources["monthI"] as UIElement;
            if (key == 'd') return m_resources["dayI"] as UIElement;
            if (key == 'H') return m_resources["HourI"] as UIElement;
            if (key == 'M') return m_resources["MinuteI"] as UIElement;
            if (key == 'S') return m_resources["SecondI"] as UIElement;
            if (key == 'w') return m_resources["weekI"] as UIElement;
            if (key == 'W') return m_resources["weekI"] as UIElement;
            if (key == 'k') return m_resources["makerI"] as UIElement;
            if (key == 'l') return m_resources["cameraI"] as UIElement;
            if (key == 'o') return m_resources["orgNameI"] as UIElement;
            if (key == 'e') return m_resources["orgExtensionI"] as UIElement;
            if (key == 'L') return m_resources["locationI"] as UIElement;
            if (key == 'V') return m_resources["EventNameV"] as UIElement;

            return null;
        }

        private MyInlineUIContainer GetInlineUI_(char key)
        {
            var inlineUI = new MyInlineUIContainer();
            var ui = GetInlineUI_sub_(key);
            // A null return makes Encode_ keep the "%" and the letter as text.
            if (ui == null) return null;

            inlineUI.Child = ui;
            inlineUI.MacroKey = key;
            return inlineUI;
        }

        private char GetKey_(MyInlineUIContainer ui)
        {
            return ui.MacroKey;
        }


        #region MacroText
        //プロパティに取り込んでそこから参照するようにしている
        public string MacroText
        {
            get
            {
                return (string)GetValue(MacroTextProperty);
            }

            set
            {
                SetValue(MacroTextProperty, value);
            }
        }

        public static void OnMacroTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion MacroText


        private void Encode_(string i_text)
        {
            // Without the template part or without text, the document is left unchanged.
            if (this.m_richTextBox == null || i_text == null) return;
            var para = new Paragraph();
            int ln = i_text.Length;
            for (int i = 0; i < ln; i++)
            {
                char c = i_text[i];
                // A "%" at the very end has no key and is added as plain text. For example,
                // "%Y_%q%" gives the YearI element, "_", the text "%q" and "%".
                if (c == '%' && i != (ln - 1))// 最後でない
                {
                    i++;
                    char d = i_text[i];
                    var linetext = GetInlineUI_(d);
                    if (linetext != null)
                    {
                        para.Inlines.Add(linetext);
                    }
                    else
                    {
                        // %+1文字を取り込む
                        string letter = "%" + new string(d, 1);
                        para.Inlines.Add(letter);
                    }
                }
                else
                {
                    // Each character becomes its own run in the single paragraph.
                    para.Inlines.Add(new string(c, 1));
                }
            }
            var doc = new System.Windows.Documents.FlowDocument();
            doc.Blocks.Add(para);
            // The whole document is replaced; Encode_Macro_ restores the caret afterwards.
            this.m_richTextBox.Document = doc;
        }


        private void RichTextBox_TextChanged_(object sender, TextChangedEventArgs e)
        {
            var text = Decode_();
            // MacroText is set only when the decoded text differs from it.
            if (text != this.MacroText)
            {
                this.MacroText = text;
                m_testText.Text = this.MacroText;
            }
        }

        private void Print_()
        {
            Console.WriteLine("---------------------------------");
            Console.WriteLine("Macro Text:" + this.MacroText);
        }

        private void Encode_Macro_()
        {
            // The caret is kept as a symbol offset from the start of the old document.
            var ps = this.m_richTextBox.CaretPosition;
            var head = this.m_richTextBox.Document.ContentStart;
            var pt = head.GetOffsetToPosition(ps);

            Encode_(this.MacroText);

            var tp = this.m_richTextBox.Document.ContentStart;

            if (tp == null) return;
            // The new caret is found by stepping pt + 1 context positions from the new start; if
            // the document ends first, the caret is not set.
            for (int i = 0; i < (pt + 1); i++)
            {
                tp = tp.GetNextContextPosition(LogicalDirection.Forward);
                if (tp == null)
                {
                    return;
                }
            }
            this.m_richTextBox.CaretPosition = tp;
        }

        // 外部から呼ぶ方法
        public void EncodeMacro()
        {
            Encode_Macro_();
        }

        private string Decode_()
        {
            // Covers the whole document, which is what TextChanged stores into MacroText.
            return this.DecodeS2E_(this.m_richTextBox.Document.ContentStart, this.m_richTextBox.Document.ContentEnd);
        }

        private string DecodeSelection_()
        {
            var selection = this.m_richTextBox.Selection;
            return this.DecodeS2E_(selection.Start, selection.End);
        }

        private string DecodeS2E_(TextPointer start, TextPointer end)
        {
            var current = new StringBuilder();

            // Steps from one context position to the next until end; each step lands on an element
            // edge or a text run.
            for (TextPointer tmp = start; tmp.CompareTo(end) < 0; tmp = tmp.GetNextContextPosition(LogicalDirection.Forward))
            {
                switch (tmp.GetPointerContext(LogicalDirection.Forward))
                {
                    case TextPointerContext.ElementStart:
                        var uient = tmp.GetAdjacentElement(LogicalDirection.Forward);
                        var uic = uient as MyInlineUIContainer;
                        if (uic != null)
                        {
                            // A field element becomes "%" plus its key; Paragraph and Run starts
                            // add nothing.
                            current.Append("%" + new string(uic.MacroKey, 1));
                        }
                        break;
                    case TextPointerContext.Text:
                        string text = tmp.GetTextInRun(LogicalDirection.Forward);
                        int offset = tmp.GetOffsetToPosition(end);
                        // A run that extends past end is cut there. For example, the run "abcdef"
                        // with end three symbols ahead adds "abc".
                        if (text.Length > offset)
                        {
                            current.Append(text.Substring(0, offset)); //行の文が終点を内包している
                        }
                        else
                        {
                            current.Append(text);
                        }
                        break;
                    // Element ends add nothing, so paragraph breaks are not kept in the macro
                    // text.
                    case TextPointerContext.ElementEnd:
                        break;
                    case TextPointerContext.EmbeddedElement:
                        break;
                }
            }
            return current.ToString();
        }

        private void NyMacroEditor_Loaded_(object sender, RoutedEventArgs e)
        {
            // Builds the first document from MacroText; if the template part has not been found
            // yet, Encode_ does nothing.
            this.Encode_(this.MacroText);
        }
    }

    /// <summary>
    /// Inline element for one field; MacroKey is the letter after "%" that DecodeS2E_ writes back.
    /// </summary>
    public class MyInlineUIContainer : InlineUIContainer
    {
        public char MacroKey { get; set; }
    }
}
