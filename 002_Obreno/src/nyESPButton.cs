/*
 * A Button whose template holds a Grid named G_Blink, shown while IsBlinking is true and collapsed
 * otherwise. The visibility is set both in the IsBlinking change callback and in OnApplyTemplate,
 * so it is right whichever of the two happens last. ButtonForeground is a brush property, white by
 * default, exposed for the style to use.
 */
namespace Obreno
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class nyESPButton : Button
    {
        public static readonly DependencyProperty ButtonForegroundProperty =
            DependencyProperty.Register(nameof(ButtonForeground), typeof(Brush), typeof(nyESPButton), new UIPropertyMetadata(Brushes.White));

        public static readonly DependencyProperty IsBlinkingProperty = DependencyProperty.Register(
            nameof(IsBlinking), typeof(bool), typeof(nyESPButton), new UIPropertyMetadata(false, OnIsBlinkingChanged));

        /// <summary>
        /// Found in OnApplyTemplate; null until then, or if the template has no G_Blink.
        /// </summary>
        private Grid blinkGrid;

        static nyESPButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(nyESPButton), new FrameworkPropertyMetadata(typeof(nyESPButton)));
        }

        public nyESPButton()
        {
            Loaded += NyESPButton_Loaded;
        }

        private void NyESPButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Makes sure the template and blinkGrid are in place once the button is loaded;
            // ApplyTemplate does nothing when the template is already applied.
            ApplyTemplate();// XAMLでのスタイルを適用させる
        }

        public Brush ButtonForeground
        {
            get
            {
                return (Brush)GetValue(ButtonForegroundProperty);
            }

            set
            {
                SetValue(ButtonForegroundProperty, value);
            }
        }

        public bool IsBlinking
        {
            get
            {
                return (bool)this.GetValue(IsBlinkingProperty);
            }

            set
            {
                this.SetValue(IsBlinkingProperty, value);
            }
        }

        // IsBlinking プロパティが変更された時に呼ばれるメソッド
        public static void OnIsBlinkingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // このインスタンスが、適正なものであるか？
            var obj = d as nyESPButton;
            if (obj == null) return;

            // エレメントが取れない場合は、スタイル適用をしてみる
            if (obj.blinkGrid == null)
            {
                // IsBlinking may be set before the template is applied. If G_Blink still cannot be
                // found, OnApplyTemplate applies this change once the grid is there.
                obj.ApplyTemplate(); // ここで再度スタイルの適用
                // スタイル適用しても取れない場合は、未適用で返す
                if (obj.blinkGrid == null)
                {
                    return;
                }
            }

            // カーソルが表示されている時は表示させる
            // non表示になっている時は表示を消す
            obj.blinkGrid.Visibility = obj.IsBlinking ? Visibility.Visible : Visibility.Collapsed;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.blinkGrid = this.Template.FindName("G_Blink", this) as Grid;
            // Collapsed, not Hidden, so the grid takes no layout space while the button is not
            // blinking.
            if (this.blinkGrid != null) this.blinkGrid.Visibility = this.IsBlinking ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
