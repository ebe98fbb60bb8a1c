/*
 * Shows a string as a row of DigitalLED7 cells inside the template's StackPanel named "sp", one
 * character per cell. Setting Text uppercases it, and Update_ splits it on newline or '~' into
 * frames. The first frame is shown at once, and a 300 ms DispatcherTimer steps through the rest,
 * stopping after the last. UpdateTextCore_ pads or cuts each frame to TextLength and stores it in
 * TextSource, whose change callback copies one character into each cell. Changing TextLength
 * rebuilds the cells, and the per-cell loops only run when the cell count equals TextLength.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace Obreno
{
    //DigitalLED7Text
    public class DigitalLED7Text : Control
    {
        //コンストラクタ
        public DigitalLED7Text()
        {
            // The timer drives frame stepping: Update_ stops and restarts it, and m_timer_Tick
            // stops it once the frames run out.
            m_timer = new System.Windows.Threading.DispatcherTimer();
            m_timer.Interval = TimeSpan.FromMilliseconds(300);
            m_timer.Tick += new EventHandler(m_timer_Tick);
        }
        //コンストラクタ
        static DigitalLED7Text()
        {
            LedBrushProperty = DependencyProperty.Register("LedBrush"
                    , typeof(Brush)
                    , typeof(DigitalLED7Text)
                    , new UIPropertyMetadata(Brushes.Red, new PropertyChangedCallback(OnLedBrushChanged))
                    );
            TextProperty = DependencyProperty.Register("Text"
                    , typeof(String)
                    , typeof(DigitalLED7Text)
                    , new UIPropertyMetadata("", new PropertyChangedCallback(OnTextChanged))
                    );
            TextSourceProperty = DependencyProperty.Register("TextSource"
                    , typeof(String)
                    , typeof(DigitalLED7Text)
                    , new UIPropertyMetadata("", new PropertyChangedCallback(OnTextSourceChanged))
                    );
            TextLengthProperty = DependencyProperty.Register("TextLength"
                    , typeof(int)
                    , typeof(DigitalLED7Text)
                    , new UIPropertyMetadata(0, new PropertyChangedCallback(OnTextLengthChanged))
                    );

            // Keys the default style to this type, which is where the template holding the "sp"
            // panel comes from.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DigitalLED7Text),
                                                     new FrameworkPropertyMetadata(typeof(DigitalLED7Text)));
        }

        System.Windows.Threading.DispatcherTimer m_timer;

        private void Foreground_Changed(object sender, EventArgs e)
        {
            DigitalLED7Text sd = sender as DigitalLED7Text;
            sd.Update_(sd.Text);
        }

        //LedBrush
        public static readonly DependencyProperty LedBrushProperty;
        public Brush LedBrush
        {
            get
            {
                return (Brush)GetValue(LedBrushProperty);
            }
            set
            {
                SetValue(LedBrushProperty, value);
            }
        }

        public static void OnLedBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DigitalLED7Text ct = d as DigitalLED7Text;
            // With no template panel yet, this does nothing, not even copying the brush to
            // Foreground; OnApplyTemplate calls it again once m_sp exists.
            if (ct == null || ct.m_sp == null || ct.m_sp.Children == null)
            {
            }
            else
            {
                ct.Foreground = ct.LedBrush;
                // Cells are only touched when they match TextLength one to one, so Children[i]
                // stays in range.
                if (ct.TextLength != ct.m_sp.Children.Count)
                {
                    return;
                }
                for (int i = 0; i < ct.TextLength; i++)
                {
                    DigitalLED7 tb = ct.m_sp.Children[i] as DigitalLED7;
                    if (tb != null)
                    {
                        tb.Refresh();
                    }
                }
            }

        }


        //Text
        public static readonly DependencyProperty TextProperty;
        public String Text
        {
            get
            {
                return (String)GetValue(TextProperty);
            }
            set
            {
                // Text is stored uppercased, so every frame split from it is already uppercase.
                SetValue(TextProperty, value.ToUpper());
            }
        }

        //Text
        public static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DigitalLED7Text ct = d as DigitalLED7Text;
            ct.Update_(ct.Text);
        }

        //TextSource
        public static readonly DependencyProperty TextSourceProperty;
        public String TextSource
        {
            get
            {
                return (String)GetValue(TextSourceProperty);
            }
            set
            {
                SetValue(TextSourceProperty, value.ToUpper());
            }
        }

        //TextSource
        public static void OnTextSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DigitalLED7Text ct = d as DigitalLED7Text;
            if (ct == null || ct.m_sp == null || ct.m_sp.Children == null)
            {
            }
            else
            {
                if (ct.TextLength != ct.m_sp.Children.Count)
                {
                    return;
                }
                for (int i = 0; i < ct.TextLength; i++)
                {
                    DigitalLED7 tb = ct.m_sp.Children[i] as DigitalLED7;
                    if (tb != null)
                    {
                        // Substring(i, 1) needs TextSource to be at least TextLength long;
                        // UpdateTextCore_ pads or cuts each frame to exactly that length.
                        tb.Text = ct.TextSource.Substring(i, 1);
                    }
                }
            }
        }

        /// <summary>
        /// These hold the frames of the current Text and the index of the frame on display; Update_
        /// and m_timer_Tick both use them.
        /// </summary>
        String[] m_scheduledTextArray;
        int m_scheduleIndex = 0;
        private void Update_(String i_text)
        {
            // Stopping the timer and resetting the index first makes a new Text start again from
            // its first frame, instead of continuing an older sequence.
            m_timer.Stop();
            m_scheduleIndex = 0;
            if (i_text == null)
            {
            }
            else
            {
                // Example: "12:00~12:01" gives two frames. "12:00" shows now and "12:01" on the
                // first tick; on the second tick, index 2 is past the end and the timer stops. A
                // string with no separator is one frame, and the timer stops on its first tick.
                m_scheduledTextArray = i_text.Split('\n', '~');
                if (m_scheduledTextArray.Length == 0)
                {
                    return;
                }
                UpdateTextCore_(m_scheduledTextArray[m_scheduleIndex]);
                m_timer.Start();
            }
        }

        private void m_timer_Tick(object sender, EventArgs e)
        {
            // The index is advanced before the bounds check, so the frame shown is the one after
            // the previous frame.
            m_scheduleIndex++;
            if (m_scheduledTextArray.Length <= m_scheduleIndex)
            {
                m_timer.Stop();
                return;
            }
            UpdateTextCore_(m_scheduledTextArray[m_scheduleIndex]);
        }

        private void UpdateTextCore_(String i_text)
        {
            if (i_text == null)
            {
            }
            else
            {
                // A TextLength of 0 means no fixed width: the frame is stored unchanged, and there
                // are no cells to fill.
                if (TextLength == 0 || TextLength == i_text.Length)
                {
                    TextSource = i_text;
                }
                else
                {
                    // Example with TextLength 4: "AB" gives d = 2 and becomes "AB  ", while
                    // "ABCDEF" gives d = -2 and becomes "ABCD".
                    int d = TextLength - i_text.Length;
                    if (d > 0)
                    {
                        TextSource = i_text + new String(' ', d);
                    }
                    else
                    {
                        TextSource = i_text.Substring(0, TextLength);
                    }
                }
            }
        }

        //TextLength
        public static readonly DependencyProperty TextLengthProperty;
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

        //TextLength
        public static void OnTextLengthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DigitalLED7Text ct = d as DigitalLED7Text;
            // The cells are rebuilt for the new length first. The current Text is then split and
            // shown again, so frames are padded or cut to the new width.
            ct.SetupStackPanel();
            ct.Update_(ct.Text);
        }

        //StackPanel
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template has no element named "sp", m_sp stays null and every cell update
            // does nothing.
            m_sp = Template.FindName("sp", this) as StackPanel;
            // Cells can only be created once the template's "sp" panel exists. Before that, text
            // and brush changes leave no cells to update, so both are applied here.
            SetupStackPanel();
            OnLedBrushChanged(this, new DependencyPropertyChangedEventArgs());
            OnTextSourceChanged(this, new DependencyPropertyChangedEventArgs());
        }

        //StackPanel
        StackPanel m_sp;
        private void SetupStackPanel()
        {
            if (m_sp == null) { }
            else
            {
                // Old cells are discarded, so nothing is shown until TextSource is pushed into the
                // new cells.
                m_sp.Children.Clear();
                for (int i = 0; i < TextLength; i++)
                {
                    DigitalLED7 tb = new DigitalLED7();
                    tb.Margin = new Thickness(3.5);
                    m_sp.Children.Add(tb);
                }
            }
        }
    }
}
