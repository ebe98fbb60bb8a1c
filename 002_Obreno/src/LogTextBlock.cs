/*
 * Shows a rolling log of text lines, each a ScrollBlock added to the template's BaseGrid. Each new
 * line enters one line height above the top, and its scroll distance is added to m_scrollCount. A
 * 16 ms DispatcherTimer then moves every block down one pixel per tick and, on every tick, grows
 * each block's Len and opacity. With IsRichAnimation off, a line is shown in full at once and the
 * scroll is applied in one step. The oldest lines are dropped once the grid holds more than
 * m_maxLines, which follows the control's height.
 */
namespace Obreno
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;

    // ======================================================
    // ログ用テキストブロック
    // ・要素を指定行数で上に飛ばしていく
    public class LogTextBlock : Control
    {
        /// <summary>
        /// Brush given to each line created from a Message change; white unless set.
        /// </summary>
        public static readonly DependencyProperty MessageForegroundProperty =
            DependencyProperty.Register(nameof(MessageForeground), typeof(Brush), typeof(LogTextBlock), new UIPropertyMetadata(Brushes.White));

        /// <summary>
        /// Every change of Message adds one line. Assigning the value it already holds raises no
        /// change, so repeating a message needs a direct PutMessage call.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(LogTextBlock), new UIPropertyMetadata("", Message_Changed));

        /// <summary>
        /// False makes new lines appear fully shown and in place; true leaves the reveal and the
        /// scroll to the timer.
        /// </summary>
        public static readonly DependencyProperty IsRichAnimationProperty = DependencyProperty.Register(
            "IsRichAnimation", typeof(bool), typeof(LogTextBlock), new PropertyMetadata(false));

        /// <summary>
        /// Pixels of downward scroll not yet applied to the blocks. Each new line adds 16, and each
        /// tick with a positive count removes 1.
        /// </summary>
        private double m_scrollCount;

        /// <summary>
        /// BaseGrid from the template. It is null until OnApplyTemplate finds it, and the methods
        /// that use it return early while it is null.
        /// </summary>
        private Grid m_grid;

        private DispatcherTimer m_timer;

        private List<ScrollBlock> m_line;

        /// <summary>
        /// Each new line starts one line height up and scrolls down by it.
        /// </summary>
        private const int m_lineHeight = 16;

        static LogTextBlock()
        {
            // The default style is looked up by this type, and its template has to name a Grid
            // "BaseGrid" for any line to be shown.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LogTextBlock), new FrameworkPropertyMetadata(typeof(LogTextBlock)));
        }

        /// <summary>
        /// Number of lines kept before the oldest are removed; 3 until the first size change.
        /// </summary>
        private int m_maxLines = 3;

        public LogTextBlock()
            : base()
        {
            this.SizeChanged += LogTextBlock_SizeChanged;

            this.m_line = new List<ScrollBlock>();

            this.m_scrollCount = 0;

            // About 60 ticks a second, so one line's scroll takes about 16 ticks, roughly a
            // quarter second. The timer runs while the control is loaded.
            this.m_timer = new DispatcherTimer(DispatcherPriority.Render);
            this.m_timer.Tick += this.m_timer_Tick;
            this.m_timer.Interval = TimeSpan.FromMilliseconds(16);// 60FPS
            this.m_timer.Start();
            this.Loaded += (s, e) => this.m_timer.Start();
            this.Unloaded += (s, e) => this.m_timer.Stop();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.m_grid = this.Template.FindName("BaseGrid", this) as Grid;
        }

        public Brush MessageForeground
        {
            get
            {
                return (Brush)GetValue(MessageForegroundProperty);
            }

            set
            {
                SetValue(MessageForegroundProperty, value);
            }
        }

        // メッセージ
        public string Message
        {
            get
            {
                return (string)GetValue(MessageProperty);
            }

            set
            {
                SetValue(MessageProperty, value);
            }
        }

        private static void Message_Changed(DependencyObject o, DependencyPropertyChangedEventArgs arg)
        {
            var visualText = o as LogTextBlock;
            visualText.PutMessage(visualText.Message, visualText.MessageForeground);
        }

        public bool IsRichAnimation
        {
            get
            {
                return (bool)GetValue(IsRichAnimationProperty);
            }

            set
            {
                SetValue(IsRichAnimationProperty, value);
            }
        }

        private void LogTextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Visible lines plus two, so blocks partly past the edges stay. For example, a height
            // of 50 gives 50 / 16 = 3.125, plus 2 is 5.125, truncated to 5.
            this.m_maxLines = (int)((e.NewSize.Height / m_lineHeight) + 2);
        }

        #region Move

        private void m_timer_Tick(object sender, EventArgs e)
        {
            // scroll y move
            if (this.m_scrollCount > 0)
            {
                // m_scrollCount only becomes positive in PutMessage1_, which requires m_grid.
                foreach (var item in this.m_grid.Children)
                {
                    var block = item as ScrollBlock;
                    if (block == null) continue;
                    block.Y = block.Y + 1;
                }
                // 16 pixels of pending scroll take 16 ticks, after which the blocks stand still.
                this.m_scrollCount--;
            }

            // str len
            if (this.m_grid != null)
            {
                foreach (var item in this.m_grid.Children)
                {
                    var block = item as ScrollBlock;
                    if (block == null) continue;
                    // Len grows by one every tick for every block; Flush and the immediate path
                    // set it to the text length instead.
                    block.Len = block.Len + 1;
                    // Opacity rises 0.03 per tick and snaps to 1 once it reaches 0.95. For
                    // example, 0.93 becomes 0.96, and the next tick sets 1.0.
                    if (block.Opacity < 0.95)
                    {
                        block.Opacity += 0.03;
                    }
                    else block.Opacity = 1.0;
                }
            }
        }

        // 一瞬で描画
        public void Flush()
        {
            // Apply the pending scroll first, so every block is at its final place before it is
            // shown in full.
            FlushScroll_();
            if (this.m_grid == null) return;

            foreach (var item in this.m_grid.Children)
            {
                var block = item as ScrollBlock;
                if (block == null) continue;
                block.Opacity = 1;
                if (block.OriginalText != null)
                {
                    // Blocks with no text keep their Len.
                    block.Len = block.OriginalText.Length;
                }
            }
        }

        // 全消去
        public void Clear()
        {
            if (this.m_grid == null) return;
            // Only the blocks are removed; any pending scroll in m_scrollCount is kept and applies
            // to the next line.
            this.m_grid.Children.Clear();
        }

        private void FlushScroll_()
        {
            if (this.m_grid == null) return;
            if (this.m_scrollCount > 0)
            {
                foreach (var item in this.m_grid.Children)
                {
                    var block = item as ScrollBlock;
                    if (block == null) continue;
                    // Adds the whole remainder in one step. For example, 10 pixels still pending
                    // move every block 10 down and leave the count at 0.
                    block.Y = block.Y + this.m_scrollCount;
                }
                this.m_scrollCount = 0;
            }
        }

        #endregion Move

        // メッセージを表示
        public void PutMessage(string i_text, Brush i_brush)
        {
            // Public entry, also used by the Message change callback; it passes straight through
            // PutMessage_ to PutMessage1_.
            PutMessage_(i_text, i_brush);
        }

        private void PutMessage_(string i_text, Brush i_brush)
        {
            PutMessage1_(i_text, i_brush);
        }

        private void PutMessage1_(string i_text, Brush i_brush)
        {
            if (this.m_grid == null || this.m_grid.Children == null) return;
            // Finish the previous line's scroll first, so each line starts from settled positions
            // and the count holds no more than one line's 16 pixels.
            FlushScroll_();
            // append
            this.m_scrollCount += m_lineHeight;
            // Starting at Y = -16 with 16 pending pixels, the new line ends at Y 0, and every
            // older line ends 16 lower than before.
            var newLabel = new ScrollBlock
            {
                OriginalText = i_text,
                Y = -m_lineHeight,
                Foreground = i_brush,
            };
            if (!this.IsRichAnimation)
            {
                newLabel.Opacity = 1.0;
                // Null text leaves Len unchanged.
                if (i_text != null) newLabel.Len = i_text.Length;
            }

            this.m_grid.Children.Add(newLabel);

            // Children are kept in arrival order, so index 0 is the oldest line. For example, with
            // m_maxLines at 5, a sixth line removes the first.
            while (this.m_grid.Children.Count > this.m_maxLines)
            {
                this.m_grid.Children.RemoveAt(0);
            }
            // Without rich animation the 16 pixels are applied at once, so the line lands at Y 0
            // with no motion.
            if (!this.IsRichAnimation) FlushScroll_();
        }
    }
}
