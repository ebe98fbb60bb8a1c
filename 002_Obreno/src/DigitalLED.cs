/*
 * Draws one character by filling up to 50 named Path shapes taken from the control template: paths
 * listed for that character turn white and the rest get a faint shared brush. The static
 * constructor builds a shared table from characters to path indices, plus the dim brush.
 * OnApplyTemplate looks up the paths by name. Update_ then repaints them when the control loads
 * and whenever Text changes. Nothing is painted until a template has supplied the path array.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Obreno
{
    /// <summary>
    /// 7-segment LED Control.
    /// </summary>
    public class DigitalLED : Control
    {
        #region Text

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Defaults to a single space, which maps to an empty index list, so a new control shows
        /// every path dimmed; each change runs OnTextChanged.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                    "Text",
                    typeof(string),
                    typeof(DigitalLED),
                    new UIPropertyMetadata(" ", OnTextChanged));



        #endregion

        #region デフォルト定義

        /// <summary>
        /// Runs once for the type before any instance exists, so the table and brush are ready
        /// before any Update_ call; the metadata override makes WPF apply the default style keyed
        /// by this type.
        /// </summary>
        static DigitalLED()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(DigitalLED),
                new FrameworkPropertyMetadata(typeof(DigitalLED)));

            // White at alpha 32 out of 255, so unlit paths stay faintly visible; one brush is
            // shared by every instance.
            m_offBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(32, 255, 255, 255));
            m_ledDict = new Dictionary<char, List<int>>();
            // Each entry lists the path indices to light, all below max_path; Add throws on a
            // repeated key, so each character appears once. Characters without an entry, lowercase
            // letters included, leave every path dimmed.
            m_ledDict.Add(' ', new List<int>() { });
            m_ledDict.Add('.', new List<int>() { 45, 46 });
            m_ledDict.Add('0', new List<int>() { 1, 2, 3, 4, 5, 10, 14, 20, 27, 30, 34, 41, 42, 43, 44, 45 });
            m_ledDict.Add('1', new List<int>() { 5, 6, 14, 27, 34, 45, 46 });
            m_ledDict.Add('2', new List<int>() { 1, 2, 3, 4, 5, 14, 20, 21, 22, 23, 24, 25, 26, 27, 30, 40, 41, 42, 43, 44, 45, 46 });
            m_ledDict.Add('3', new List<int>() { 1, 2, 3, 4, 5, 14, 20, 21, 22, 23, 24, 25, 26, 27, 34, 41, 42, 43, 44, 45 });
            m_ledDict.Add('4', new List<int>() { 1, 5, 6, 10, 14, 20, 21, 22, 23, 24, 25, 26, 27, 34, 45, 46 });
            m_ledDict.Add('5', new List<int>() { 0, 1, 2, 3, 4, 5, 6, 10, 20, 21, 22, 23, 24, 25, 26, 27, 34, 40, 41, 42, 43, 44, 45 });
            m_ledDict.Add('6', new List<int>() { 1, 2, 3, 4, 5, 10, 20, 21, 22, 23, 24, 25, 26, 27, 30, 34, 41, 42, 43, 44, 45 });
            // Order within a list doesn't matter, because Update_ only sets the fill of each
            // listed path.
            m_ledDict.Add('7', new List<int>() { 1, 2, 3, 4, 5, 6, 14, 27, 34, 45, 46, 10, 20 });
            m_ledDict.Add('8', new List<int>() { 1, 2, 3, 4, 5, 10, 14, 20, 21, 22, 23, 24, 25, 26, 27, 30, 34, 41, 42, 43, 44, 45 });
            m_ledDict.Add('9', new List<int>() { 1, 2, 3, 4, 5, 10, 14, 20, 21, 22, 23, 24, 25, 26, 27, 34, 40, 41, 42, 43, 44, 45 });
            m_ledDict.Add('A', new List<int>() { 1, 2, 3, 4, 5, 10, 14, 20, 21, 22, 23, 24, 25, 26, 27, 30, 34, 40, 41, 45, 46 });
            m_ledDict.Add('B', new List<int>() { 0, 1, 2, 3, 4, 5, 12, 14, 22, 23, 24, 25, 26, 27, 32, 34, 40, 41, 42, 43, 44, 45 });
            m_ledDict.Add('C', new List<int>() { 1, 2, 3, 4, 5, 10, 20, 30, 41, 42, 43, 44, 45 });
            m_ledDict.Add('D', new List<int>() { 0, 1, 2, 3, 4, 5, 12, 14, 22, 23, 24, 25, 27, 32, 34, 40, 41, 42, 43, 44, 45 });
            m_ledDict.Add('E', new List<int>() { 0, 1, 2, 3, 4, 5, 6, 10, 20, 21, 22, 23, 24, 25, 26, 27, 30, 40, 41, 42, 43, 44, 45, 46 });
            m_ledDict.Add('F', new List<int>() { 0, 1, 2, 3, 4, 5, 6, 10, 20, 21, 22, 23, 24, 25, 26, 27, 30, 40, 41 });
            m_ledDict.Add('G', new List<int>() { 1, 2, 3, 4, 5, 10, 20, 30, 34, 41, 42, 43, 44, 45, 27, 26, 25 });
            m_ledDict.Add('H', new List<int>() { 0, 1, 5, 6, 10, 14, 20, 21, 22, 23, 24, 25, 26, 27, 30, 34, 40, 41, 45, 46 });
            m_ledDict.Add('I', new List<int>() { 0, 1, 2, 3, 4, 5, 6, 12, 22, 23, 24, 25, 32, 40, 41, 42, 43, 44, 45, 46 });
            m_ledDict.Add('J', new List<int>() { 5, 6, 14, 27, 30, 34, 41, 42, 43, 44, 45 });
            m_ledDict.Add('K', new List<int>() { 0, 1, 10, 13, 20, 21, 22, 23, 24, 30, 33, 40, 41 });
            m_ledDict.Add('L', new List<int>() { 0, 1, 10, 20, 30, 40, 41, 42, 43, 44, 45, 46 });
            m_ledDict.Add('M', new List<int>() { 40, 41, 30, 20, 10, 11, 13, 14, 27, 34, 45, 46 });
            m_ledDict.Add('N', new List<int>() { 30, 20, 10, 11, 33, 34, 27, 14, 22, 23, 24, 25 });
            m_ledDict.Add('O', new List<int>() { 1, 2, 3, 4, 5, 10, 14, 20, 27, 30, 34, 41, 42, 43, 44, 45 });
            m_ledDict.Add('P', new List<int>() { 0, 1, 2, 3, 4, 5, 10, 14, 20, 21, 22, 23, 24, 25, 26, 27, 30, 40, 41 });
            m_ledDict.Add('Q', new List<int>() { 1, 2, 3, 4, 5, 10, 14, 20, 27, 30, 34, 41, 42, 43, 44, 45, 46, 33 });
            m_ledDict.Add('R', new List<int>() { 0, 1, 2, 3, 4, 5, 10, 14, 20, 21, 22, 23, 24, 25, 26, 27, 30, 40, 41, 33 });
            m_ledDict.Add('S', new List<int>() { 1, 2, 3, 4, 5, 10, 20, 21, 22, 23, 24, 25, 26, 27, 34, 41, 42, 43, 44, 45 });
            m_ledDict.Add('T', new List<int>() { 0, 1, 2, 3, 4, 5, 6, 12, 22, 23, 24, 25, 32, 43 });
            m_ledDict.Add('U', new List<int>() { 0, 1, 5, 6, 10, 14, 20, 27, 30, 34, 41, 42, 43, 44, 45 });
            m_ledDict.Add('V', new List<int>() { 10, 20, 30, 31, 13, 22, 23, 24, 25 });
            m_ledDict.Add('W', new List<int>() { 0, 1, 10, 20, 30, 31, 33, 34, 27, 14, 5, 6 });
            m_ledDict.Add('X', new List<int>() { 11, 13, 22, 23, 24, 25, 31, 33 });
            m_ledDict.Add('Y', new List<int>() { 11, 13, 32, 43, 22, 23, 24, 25 });
            m_ledDict.Add('Z', new List<int>() { 0, 1, 2, 3, 4, 13, 31, 42, 43, 44, 45, 46, 22, 23, 24, 25 });
        }

        /// <summary>
        /// Shared by all instances and filled only by the static constructor.
        /// </summary>
        private static Dictionary<char, List<int>> m_ledDict;

        /// <summary>
        /// One slot per index 0 to 49, filled by OnApplyTemplate; a slot stays null when the
        /// template has no Path with that name, and the whole array is null until a template is
        /// applied.
        /// </summary>
        private Path[] m_paths;                     // 図形記述 (0〜49)

        private static Brush m_offBrush;            // 点灯無しのブラシ
        #endregion

        public DigitalLED()
        {
            Loaded += DigitalLED_Loaded;
        }

        /// <summary>
        /// OnApplyTemplate only collects the paths and doesn't repaint, so this handler draws
        /// whatever Text the control already holds.
        /// </summary>
        private void DigitalLED_Loaded(object sender, RoutedEventArgs e)
        {
            Update_();
        }

        #region このコントロール独自の関数 (オーバーライドしない関数です)
        /// <summary>
        /// Textの変更に合わせて文字を再表示。
        /// </summary>
        private void Update_()
        {
            // Before a template is applied there is nothing to paint; the Loaded handler repaints
            // later.
            if (null == this.m_paths)
            {
                return;
            }

            // (0〜49) 全てのパスを「不点灯色」に。
            for (int i = 0; i < max_path; i++)
            {
                // Skips slots whose name wasn't found in the template.
                if (null != this.m_paths[i])
                {
                    this.m_paths[i].Fill = m_offBrush;
                }
            }

            // 点灯色は白色。
            var ledOn = System.Windows.Media.Brushes.White;

            // Null or empty Text leaves every path dimmed.
            if (string.IsNullOrEmpty(this.Text))
            {
                return;
            }

            // Textの内容を変更。
            List<int> list;
            // Only the first character is used; for Text "7A" the '7' entry lights paths 1 to 6,
            // 10, 14, 20, 27, 34, 45 and 46, and the 'A' is ignored.
            if (m_ledDict.TryGetValue(this.Text[0], out list))
            {
                // 表示すべきパスに対して色を設定。
                foreach (int n in list)
                {
                    // Since the loop above dimmed every path first, paths lit for the previous
                    // character go dark unless this character lists them too.
                    this.m_paths[n].Fill = ledOn;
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
            // Lets the base class apply the template before Template is queried for named parts.
            base.OnApplyTemplate();

            //コントロールテンプレートから図形記述を(0〜49)取得
            m_paths = new Path[max_path];
            for (int i = 0; i < max_path; i++)
            {
                // Names are "S" plus a two-digit index, so i = 7 looks up "S07"; the as cast
                // yields null when the name is missing or isn't a Path.
                m_paths[i] = Template.FindName("S" + i.ToString("D2"), this) as Path;
            }
        }
        #endregion

        #region TextChanged

        /// <summary>
        /// Property-changed callback registered on TextProperty; WPF passes the owning control as
        /// d, and Update_ repaints from the new Text.
        /// </summary>
        public static void OnTextChanged(DependencyObject d,
                                  DependencyPropertyChangedEventArgs e)
        {
            DigitalLED target = d as DigitalLED;
            if (null != target)
            {
                target.Update_();
            }

        }
        #endregion

        /// <summary>
        /// Size of m_paths and bound of both loops, so template names run from S00 to S49.
        /// </summary>
        private const int max_path = 50;
    }
}
