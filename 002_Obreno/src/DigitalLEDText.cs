/*
 * A WPF control that shows a message as a row of DigitalLED cells, one character per cell. Setting
 * Text or TextLength stops the timer, splits the text at newline and '~' into lines, shows the
 * first line, and starts a 300 ms DispatcherTimer that moves to the next line on each tick until
 * the lines run out. Each shown line is padded with spaces or cut to TextLength and written to
 * TextSource, whose change callback gives one character to each cell in the template's StackPanel.
 * A TextLength change also rebuilds that panel with one cell per character.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Obreno
{
    /// <summary>
    /// テキストメッセージをLEDライクに表示する
    /// </summary>
    public class DigitalLEDText : Control
    {
        /// <summary>
        /// Created in the constructor rather than with the template, because Update_ stops and
        /// starts it from property callbacks that can run before any template exists.
        /// </summary>
        private DispatcherTimer m_timer;
        /// <summary>
        /// Textプロパティ -- ユーザーコントロールが外部から操作できるように公開するプロパティ
        /// こいつが変化したときに、表示を変更する
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(DigitalLEDText),
            new UIPropertyMetadata("", OnTextChanged));

        /// <summary>
        /// 実際のセグメント表示を担当するプロパティ
        /// </summary>
        public static readonly DependencyProperty TextSourceProperty =
            DependencyProperty.Register("TextSource", typeof(string), typeof(DigitalLEDText),
            new UIPropertyMetadata("", OnTextSourceChanged));

        /// <summary>
        /// 各行の表示文字列の配列
        /// Textプロパティを"\n" と "~" でsplitしたもの
        /// </summary>
        private string[] m_scheduledTextArray;

        /// <summary>
        /// いま何行目を表示しているか
        /// </summary>
        private int m_scheduleIndex;

        /// <summary>
        /// この控制で表示する文字数
        /// </summary>
        public static readonly DependencyProperty TextLengthProperty =
            DependencyProperty.Register("TextLength", typeof(int), typeof(DigitalLEDText),
            new UIPropertyMetadata(0, OnTextLengthChanged));

        static DigitalLEDText()
        {
            //DefaultStyleKeyPropertyをDigitalLEDTextにオーバーライトしています。
            //これで、テーマのスタイルが使われます。
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DigitalLEDText), new FrameworkPropertyMetadata(typeof(DigitalLEDText)));
        }

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }

            set
            {
                SetValue(TextProperty, value.ToUpper());
            }
        }

        /// <summary>
        /// TextのPropertyChangedにFireしてくるコールバック
        /// Textを行ごとに分けてTextSourceへ順に流す
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        public static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The new value is read back through the Text property, and the line sequence restarts
            // from the first line.
            DigitalLEDText ctl = d as DigitalLEDText;
            ctl.Update_(ctl.Text);
        }

        public string TextSource
        {
            get
            {
                return (string)GetValue(TextSourceProperty);
            }

            set
            {
                SetValue(TextSourceProperty, value.ToUpper());
            }
        }

        /// <summary>
        /// TextSourceを各DigitalLEDに分配する
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        public static void OnTextSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DigitalLEDText ctl = d as DigitalLEDText;
            // Before the template is applied m_sp is null, so TextSource changes wait until
            // OnApplyTemplate builds the LEDs.
            if ((ctl == null) || (ctl.m_sp == null) || (ctl.m_sp.Children == null))
                return;
            // The loop below indexes one cell per character, so it runs only when the panel holds
            // exactly TextLength cells.
            if (ctl.TextLength != ctl.m_sp.Children.Count)
                return;

            for(int n=0;n<ctl.TextLength;n++)
            {
                DigitalLED led = ctl.m_sp.Children[n] as DigitalLED;
                if (led != null)
                {
                    // Through UpdateTextCore_ with a nonzero TextLength, TextSource is exactly
                    // TextLength long. For example, TextLength 4 and line "AB" give "AB  ", so the
                    // last two cells get spaces.
                    led.Text = ctl.TextSource.Substring(n,1);
                }
            }
        }

        /// <summary>
        /// The timer is stopped and the index reset before anything else, so no tick can advance
        /// from a stale position in the new line array.
        /// </summary>
        private void Update_(string i_text)
        {
            m_timer.Stop();
            m_scheduleIndex = 0;
            if (i_text == null)
                return;
            // "HELLO\nWORLD~BYE" gives three lines shown 300 ms apart. Split always returns at
            // least one element, and an empty Text gives one empty line.
            m_scheduledTextArray = i_text.Split('\n', '~');
            if (m_scheduledTextArray.Length == 0)
                return;
            UpdateTextCore_(m_scheduledTextArray[m_scheduleIndex]);

            // The first line is shown at once, and the timer only handles the second line onward.
            m_timer.Start();
        }

        private void m_timer_Tick(object sender, EventArgs e)
        {
            m_scheduleIndex++;
            if (m_scheduledTextArray.Length <= m_scheduleIndex)
            {
                m_timer.Stop();
                return;
            }
            UpdateTextCore_(m_scheduledTextArray[m_scheduleIndex]);
        }

        private void UpdateTextCore_(string i_text)
        {
            if (i_text == null)
                return;
            // TextLength 0 means no fixed width, and the line is passed through unchanged.
            if (this.TextLength == 0 || this.TextLength == i_text.Length)
            {
                this.TextSource = i_text;
                return;
            }
            // With TextLength 6, "ABC" gives diff 3 and becomes "ABC   ", while "ABCDEFGH" gives
            // diff -2 and is cut to "ABCDEF".
            int diff = this.TextLength - i_text.Length;
            if (diff > 0)
            {
                this.TextSource = i_text + new string(' ', diff);
                return;
            }
            this.TextSource = i_text.Substring(0, this.TextLength);
        }

        public int TextLength
        {
            get
            {
                return (int)GetValue(TextLengthProperty);
            }
            set
            {
                SetValue(TextLengthProperty, value);
            }
        }

        public static void OnTextLengthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DigitalLEDText ctl = d as DigitalLEDText;
            // The panel is rebuilt before Update_ so the new cells exist when TextSource is
            // written. Before the template is applied m_sp is null, and only the line schedule is
            // updated.
            ctl.SetupStackPanel();
            ctl.Update_(ctl.Text);
        }

        public DigitalLEDText()
        {
            m_timer = new DispatcherTimer();
            // Each line stays on screen for 300 ms before the next tick replaces it.
            m_timer.Interval = TimeSpan.FromMilliseconds(300);
            m_timer.Tick += new EventHandler(m_timer_Tick);
        }

        /// <summary>
        /// テンプレートの処理が終わったあとに必ず呼ばれるメソッド
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template must hold a StackPanel named "sp"; otherwise m_sp stays null and
            // nothing is drawn. The new LEDs get the TextSource set before the template.
            m_sp = Template.FindName("sp", this) as StackPanel;
            SetupStackPanel();
            // Default event args are passed because the callback reads only the control's current
            // properties.
            OnTextSourceChanged(this, new DependencyPropertyChangedEventArgs());
        }

        /// <summary>
        /// StackPanelにDigitalLEDを動的に追加する
        /// </summary>
        private void SetupStackPanel()
        {
            if (m_sp == null)
                return;

            // Clearing first keeps the cell count equal to TextLength, which OnTextSourceChanged
            // requires before it writes any cell.
            m_sp.Children.Clear();
            for (int n = 0; n < TextLength; n++)
            {
                DigitalLED led = new DigitalLED();
                led.Margin = new Thickness(3.5);
                m_sp.Children.Add(led);
            }
        }

        private StackPanel m_sp;
    }
}
