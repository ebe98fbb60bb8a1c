/*
 * Emulates a single seven-segment digit. The template supplies Path shapes named by two-digit
 * indices, and the segments listed for the first character of Text are filled with Foreground
 * while the rest get a faint shared brush. The static constructor builds the character-to-segment
 * table, OnApplyTemplate collects the paths, and Update_ repaints on load, on a Text change, or
 * when Refresh is called. Only seven indices appear in the table, though the path array still has
 * 50 slots.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Obreno
{
    /// <summary>
    /// 7 segmentのEmulation。
    /// </summary>
    public class DigitalLED7 : Control
    {
        #region Text

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// The default single space maps to no segments, so a new display shows every segment
        /// dimmed; changes run OnTextChanged.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                    "Text",
                    typeof(string),
                    typeof(DigitalLED7),
                    new UIPropertyMetadata(" ", OnTextChanged));

        #endregion

        #region デフォルト定義

        static DigitalLED7()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(DigitalLED7),
                new FrameworkPropertyMetadata(typeof(DigitalLED7)));

            // White at alpha 32 out of 255, shared by every instance, so unlit segments stay
            // faintly visible.
            m_offBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(32, 255, 255, 255));
            m_ledDict = new Dictionary<char, List<int>>();
            // Each list holds segment indices from the diagram below; characters without an entry,
            // such as 'B' or lowercase letters, leave all segments dimmed.
            m_ledDict.Add(' ', new List<int>() { });
            //各セグメントの表記
            //   -00-
            // |      |
            // |10  11|
            //   -20-
            // |      |
            // |30  31|
            //   -40-
            m_ledDict.Add('0', new List<int>() { 0, 10, 11, 30, 31, 40 });
            // Only the two right-hand verticals, 11 and 31, are lit.
            m_ledDict.Add('1', new List<int>() { 11, 31 });
            m_ledDict.Add('2', new List<int>() { 0, 11, 20, 30, 40 });
            m_ledDict.Add('3', new List<int>() { 0, 11, 20, 31, 40 });
            m_ledDict.Add('4', new List<int>() { 10, 11, 20, 31 });
            m_ledDict.Add('5', new List<int>() { 0, 10, 20, 31, 40 });
            m_ledDict.Add('6', new List<int>() { 0, 10, 20, 30, 31, 40 });
            m_ledDict.Add('7', new List<int>() { 0, 10, 11, 31 });
            m_ledDict.Add('8', new List<int>() { 0, 10, 11, 20, 30, 31, 40 });
            m_ledDict.Add('9', new List<int>() { 0, 10, 11, 20, 31, 40 });
            m_ledDict.Add('E', new List<int>() { 0, 10, 20, 30, 40 });
            // Letters take the reduced shapes seven segments allow; R is the middle bar 20 plus
            // the lower-left vertical 30.
            m_ledDict.Add('R', new List<int>() { 20, 30 });
            m_ledDict.Add('C', new List<int>() { 0, 10, 30, 40 });
            m_ledDict.Add('A', new List<int>() { 0, 10, 11, 20, 30, 31 });
            m_ledDict.Add('N', new List<int>() { 20, 30, 31 });
            m_ledDict.Add('D', new List<int>() { 11, 20, 30, 31, 40 });
            m_ledDict.Add('O', new List<int>() { 20, 30, 31, 40 });
            m_ledDict.Add('-', new List<int>() { 20 });
            m_ledDict.Add('_', new List<int>() { 40 });
            m_ledDict.Add('U', new List<int>() { 10, 11, 30, 31, 40 });
        }

        private static Dictionary<char, List<int>> m_ledDict;

        /// <summary>
        /// One slot per index 0 to 49, filled by OnApplyTemplate and null until then; a slot is
        /// null when the template lacks that name.
        /// </summary>
        private Path[] m_paths;                     
        // 図形記述 

        private static Brush m_offBrush;            

        #endregion

        public DigitalLED7()
        {
            Loaded += DigitalLED7_Loaded;
        }

        /// <summary>
        /// OnApplyTemplate doesn't repaint, so this draws the current Text once the control has
        /// loaded.
        /// </summary>
        private void DigitalLED7_Loaded(object sender, RoutedEventArgs e)
        {
            Update_();
        }

        #region このコントロール独自の関数 (オーバーライドしない関数です)
        /// <summary>
        /// Repaints without a Text change, for example after Foreground changes, because lit
        /// segments read Foreground only when Update_ runs.
        /// </summary>
        public void Refresh()
        {
            Update_();
        }

        /// <summary>
        /// Textの変更に合わせて文字を再表示。
        /// </summary>
        private void Update_()
        {
            // With no template applied yet there is nothing to paint.
            if (null == this.m_paths)
            {
                return;
            }

            // (0～49) 全てのパスを「不点灯色」に。
            for (int i = 0; i < max_path; i++)
            {
                if (null != this.m_paths[i])
                {
                    this.m_paths[i].Fill = m_offBrush;
                }
            }

            // Null or empty Text leaves every segment dimmed.
            if (string.IsNullOrEmpty(this.Text))
            {
                return;
            }

            // Textの内容を変更。
            List<int> list;
            // Only Text[0] is shown; for "3" the segments 0, 11, 20, 31 and 40 take the Foreground
            // brush, and the loop above has already dimmed the others.
            if (m_ledDict.TryGetValue(this.Text[0], out list))
            {
                // 表示すべきパスに対して色を設定。
                foreach (int n in list)
                {
                    this.m_paths[n].Fill = this.Foreground;
                }
            }
        }
        #endregion

        #region override関数

        /// <summary>
        /// XAMLでコントロールテンプレートが確定した時の処理
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            //コントロールテンプレートから図形記述を(0～49)取得
            m_paths = new Path[max_path];
            for (int i = 0; i < max_path; i++)
            {
                // Names are "S" plus a two-digit index, so i = 20 looks up "S20"; a missing or
                // non-Path part gives null.
                m_paths[i] = Template.FindName("S" + i.ToString("D2"), this) as Path;
            }
        }
        #endregion

        #region TextChanged

        public static void OnTextChanged(DependencyObject d,
                                  DependencyPropertyChangedEventArgs e)
        {
            DigitalLED7 target = d as DigitalLED7;
            if (null != target)
            {
                target.Update_();
            }

        }
        #endregion

        /// <summary>
        /// Size of m_paths and bound of both loops, covering names S00 to S49.
        /// </summary>
        private const int max_path = 50;
    }
}
