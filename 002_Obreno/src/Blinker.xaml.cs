/*
 * A WPF control that makes its template's "BackgroundGrid" pulse by animating its opacity from a
 * dispatcher timer. Two boolean dependency properties control it, and a change to either one calls
 * SetTimer_. When standby is set, SetTimer_ stops the timer and hides the grid. Otherwise it
 * starts the timer if blinking is on, or stops the timer and leaves the grid fully opaque.
 */
namespace Obreno {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    public partial class Blinker : System.Windows.Controls.UserControl {
        private double m_theta = 0;
        private System.Windows.Controls.Grid m_backgroundGrid;
        private System.Windows.Threading.DispatcherTimer m_timer;
        public Blinker() {
            InitializeComponent();
            m_timer = new DispatcherTimer();
            m_timer.Tick += new EventHandler(m_timer_Tick);
            m_timer.Interval = TimeSpan.FromMilliseconds(10);
        }
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            // Until a template with this named Grid is applied, ticks do nothing and SetTimer_
            // leaves the opacity alone.
            m_backgroundGrid = Template.FindName("BackgroundGrid", this) as Grid;
        }
        private void m_timer_Tick(object sender, EventArgs e) {
            if (m_backgroundGrid == null) {
                return;
            }
            // Taking the absolute value gives two pulses per 2π of theta. At 0.04 per tick, one
            // pulse from 1 down to 0 and back up takes about 79 ticks, roughly 0.8 s at the 10 ms
            // interval.
            m_backgroundGrid.Opacity = Math.Abs(Math.Cos(m_theta));
            m_theta += 0.04;
            // Cosine is near 1 both just past 2π and at 0, so resetting keeps theta small without
            // a visible jump in opacity.
            if (m_theta > 2 * Math.PI) {
                m_theta = 0;
            }
        }
        private void SetTimer_() {
            // Standby is checked first, so it overrides IsBlinking.
            if (IsStanbyed) {
                m_timer.Stop();
                if (m_backgroundGrid != null) {
                    m_backgroundGrid.Opacity = 0;
                }
                return;
            }
            if (IsBlinking) {
                m_timer.Start();
            } else {
                m_timer.Stop();
                if (m_backgroundGrid != null) {
                    m_backgroundGrid.Opacity = 1;
                }
            }
        }
        public bool IsBlinking {
            get {
                return (bool)GetValue(IsBlinkingProperty);
            }
            set {
                SetValue(IsBlinkingProperty, value);
            }
        }
        public static void OnIsBlinkingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            Blinker blinker = d as Blinker;
            if (blinker == null) {
                return;
            }
            blinker.SetTimer_();
        }
        /// <summary>
        /// The change callback runs only when the value actually changes, so the default value
        /// alone never calls SetTimer_.
        /// </summary>
        public static readonly DependencyProperty IsBlinkingProperty = DependencyProperty.Register("IsBlinking", typeof(bool), typeof(Blinker), new UIPropertyMetadata(false, OnIsBlinkingChanged));
        public bool IsStanbyed {
            get {
                return (bool)GetValue(IsStanbyedProperty);
            }
            set {
                SetValue(IsStanbyedProperty, value);
            }
        }
        public static void OnIsStanbyedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            Blinker blinker = d as Blinker;
            if (blinker == null) {
                return;
            }
            blinker.SetTimer_();
        }
        public static readonly DependencyProperty IsStanbyedProperty = DependencyProperty.Register("IsStanbyed", typeof(bool), typeof(Blinker), new UIPropertyMetadata(true, OnIsStanbyedChanged));
    }
}
