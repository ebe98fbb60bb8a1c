/*
 * A user control for one drive that shows its letter or device name, label, space text and a bar
 * whose width and colour follow the used percentage. It fades and scales in or out through
 * Progress. Init stores the texts and leaves the control hidden with Stat NOTREADY. Insert and
 * Eject only set Stat, and a 16 ms DispatcherTimer then moves Progress by 0.2 per tick until it
 * reaches 1 (READY) or 0 (NOTREADY). The context menu is rebuilt on every opening, with the
 * Explorer, eject and some history items left out for WPD devices. Transfer and history items call
 * Action properties the owner assigns, passing this control.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Windows.Threading;
using System.IO;

namespace Obreno {
    /// <summary>
    /// DriveItemControl.xaml の相互作用ロジック
    /// </summary>
    public partial class DriveItemControl : UserControl {
        /// <summary>
        /// This is the Progress step per tick, so a full fade takes about five ticks, roughly 80
        /// ms.
        /// </summary>
        private const double m_delta = 0.2;
        private TextBlock DriveTextBlock;
        private TextBlock LabelTextBlock;
        private TextBlock DriveSpaceTextBlock;
        private TextBlock LeftTextBlock;
        private Border BD;
        private Rectangle DriveSpaceRectangle;
        /// <summary>
        /// This is the backing field for Progress, whose setter also drives Opacity and the scale,
        /// so it should be written through the property.
        /// </summary>
        private double m_progress;
        private DispatcherTimer m_timer;

        public DriveItemControl() {
            InitializeComponent();

            // Progress 0 makes the control fully transparent and half size until Insert is called.
            Stat = E_DriveStat.NOTREADY;
            Progress = 0;
            m_timer = new DispatcherTimer();
            m_timer.Interval = TimeSpan.FromMilliseconds(16);
            m_timer.Tick += new EventHandler(m_timer_Tick);
            // The timer is started here and again on Loaded, while Unloaded stops it, so a removed
            // control stops ticking and resumes when loaded again.
            m_timer.Start();
            Loaded += (s, e) => m_timer.Start();
            Unloaded += (s, e) => m_timer.Stop();
        }

        /// <summary>
        /// Runs every 16 ms while the control is loaded; only APPERING and DISAPPEARING
        /// change anything.
        /// </summary>
        private void m_timer_Tick(object sender, EventArgs e) {
            switch (Stat) {
                case E_DriveStat.APPERING:
                    // Stepping only while below 0.8 keeps Progress at or below 1. The step that
                    // would reach 1 is replaced by setting exactly 1 and READY.
                    if (Progress < 0.8) {
                        Progress += m_delta;
                    } else {
                        Progress = 1;
                        Stat = E_DriveStat.READY;
                    }
                    break;
                case E_DriveStat.DISAPPEARING:
                    // Subtracting only while above 0.2 keeps Progress above 0, so Opacity never
                    // goes negative. The last step sets exactly 0 and NOTREADY.
                    if (Progress > m_delta) {
                        Progress -= m_delta;
                    } else {
                        Progress = 0;
                        Stat = E_DriveStat.NOTREADY;
                    }
                    break;
                case E_DriveStat.NOTREADY:
                    break;
                case E_DriveStat.READY:
                    break;
                default:
                    break;
            }
        }

        
        // 物理的なHDDなどは Drive Letter形式で処理できますが、WPDのデバイス
        // はfirendryなNameで処理します
        public Boolean IsWpdDevice {
            get { return (bool)GetValue(IsWpdDeviceProperty); }
            set { SetValue(IsWpdDeviceProperty, value); }
        }
        public static readonly DependencyProperty IsWpdDeviceProperty =
            DependencyProperty.Register( "IsWpdDevice", typeof(bool), typeof(DriveItemControl),
                new PropertyMetadata(false));
        
        /// <summary>
        /// The values are stored first and then pushed into the template parts; if the template is
        /// not applied yet, OnApplyTemplate does the same push later. The control ends hidden and
        /// NOTREADY, so Insert must follow to show it.
        /// </summary>
        public void Init(string i_driveText, string i_labelText, string i_tootTipText,
                         string i_driveSpaceText, bool i_isWpdDevice, string i_fullDriveText,
                         string i_leftText, double i_percent) {
            IsWpdDevice = i_isWpdDevice;
            FullDriveText = i_fullDriveText;
            DriveText = i_driveText;
            LabelText = i_labelText;
            DriveSpaceText = i_driveSpaceText;
            LeftText = i_leftText;
            Percent = i_percent;
            
            SetTextBlock_();

            Progress = 0;
            Stat = E_DriveStat.NOTREADY;
            ToolTip = i_tootTipText;
        }

        public override void OnApplyTemplate() {
            // Each part is looked up by name and is null if the template lacks it, so
            // SetTextBlock_ checks each part separately.
            DriveTextBlock = Template.FindName("DriveTextBlock", this) as TextBlock;
            LabelTextBlock = Template.FindName("LabelTextBlock", this) as TextBlock;
            LeftTextBlock = Template.FindName("LeftTextBlock", this) as TextBlock;
            DriveSpaceTextBlock = Template.FindName("DriveSpaceTextBlock", this) as TextBlock;
            DriveSpaceRectangle = Template.FindName("DriveSpaceRectangle", this) as Rectangle;
            BD = Template.FindName("BD", this) as Border;
            
            SetTextBlock_();

            base.OnApplyTemplate();
        }

        private void SetTextBlock_() {
            if (DriveTextBlock != null) {
                if (DriveText != null) {
                    // For a lettered drive only the first two characters are shown, so "E:\"
                    // becomes "E:", while a WPD name is shown in full.
                    if (!IsWpdDevice && DriveText.Length > 2) {
                        DriveTextBlock.Text = DriveText.Substring(0, 2);
                    }
                    else {
                        DriveTextBlock.Text = DriveText;    
                    }
                }
            }

            if (LabelTextBlock != null) {
                LabelTextBlock.Text = LabelText;
            }

            if (DriveSpaceTextBlock != null) {
                DriveSpaceTextBlock.Text = DriveSpaceText;
            }

            if (LeftTextBlock != null) {
                LeftTextBlock.Text = LeftText;
            }

            if (BD != null && DriveSpaceRectangle != null) {
                // The bar width comes from the Width set on BD, not its rendered size. For
                // example, Width 200 and Percent 80 give 160 with a yellow fill; below 75 is
                // green, and 90 or above is red.
                DriveSpaceRectangle.Width = BD.Width * Percent/100.0;
                if (Percent < 75) {
                    DriveSpaceRectangle.Fill = Brushes.LimeGreen;
                } else if (Percent < 90) {
                    DriveSpaceRectangle.Fill = Brushes.Yellow;
                } else {
                    DriveSpaceRectangle.Fill = Brushes.Red;
                }
            }
        }

        public double Progress {
            get { return m_progress; }
            set {
                // Progress maps linearly to Opacity 0 to 1 and scale 0.5 to 1, so 0.6 gives
                // opacity 0.6 and scale 0.8.
                m_progress = value;
                Opacity = m_progress;
                Scale.ScaleX = m_progress * 0.5 + 0.5;
                Scale.ScaleY = m_progress * 0.5 + 0.5;
            }
        }

        public enum E_DriveStat { APPERING, READY, DISAPPEARING, NOTREADY };

        public E_DriveStat Stat { get; private set; }

        /// <summary>
        /// Only the state is set, and the timer fades from the current Progress. An Eject in
        /// mid-fade therefore reverses from where the fade stands.
        /// </summary>
        public void Insert() {
            Stat = E_DriveStat.APPERING;
        }

        public void Eject() {
            Stat = E_DriveStat.DISAPPEARING;
        }

        public string DriveText { get; private set; }

        public string FullDriveText { get; private set; }
        public string wpdDeviceID { get; set; }

        public string DriveSpaceText { get; private set; }

        public string LabelText { get; private set; }

        public string LeftText { get; private set; }

        public string ToolTipText { get; private set; }

        public double Percent { get; private set; }

        private void OpenDrive_() {
            if (DriveText == null)
                return;
            // Only a three-character root with ':' second, such as "E:\", is accepted; WPD names
            // and other text do nothing.
            if (DriveText.Length != (1 + 1 + 1))
                return;

            if (DriveText[1] != ':')
                return;

            string path;
            // For "E:\" this checks "E:\DCIM\" and opens "E:\DCIM" if it exists, otherwise the
            // root.
            if(Directory.Exists(DriveText + "DCIM\\")) {
                path = DriveText + "DCIM";
            } else {
                path = DriveText;
            }
            try {
                Process.Start(path);
            } catch {
                var model = new nyMessageBoxViewModel();
                model.Mode = "Stop";
                model.ButtonSet = "OK";
                model.MessageText = path + ": Can't execute";
                model.TitleText = "Can't open a drive";
                nyMessageBoxView msg = new nyMessageBoxView(model);
                msg.ShowDialog();
            }
        }

        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e){
        }

        private void EjectMenu_Click(object sender, RoutedEventArgs e) {
            // At least the "X:" form is required. The whole DriveText, such as "E:\", becomes the
            // eject.exe argument, and the program runs with a hidden window.
            if (DriveText != null && DriveText.Length >= 2 && DriveText[1] == ':') {
                ProcessStartInfo info = new ProcessStartInfo("eject.exe", DriveText);
                info.WindowStyle = ProcessWindowStyle.Hidden;
                try {
                    Process.Start(info);
                } catch {
                    var model = new nyMessageBoxViewModel();
                    model.Mode = "Stop";
                    model.ButtonSet = "OK";
                    model.MessageText = "Can't execute eject.exe";
                    model.TitleText = "Can't execute eject.exe";
                    nyMessageBoxView msg = new nyMessageBoxView(model);
                    msg.ShowDialog();
                }
            } else {
                // Any other drive text, such as a device name, gets an error box and nothing is
                // run.
                var model = new nyMessageBoxViewModel();
                model.Mode = "Stop";
                model.ButtonSet = "OK";
                model.MessageText = "The device " + DriveText + " could not be ejected";
                model.TitleText = "Can't execute eject.exe";
                nyMessageBoxView msg = new nyMessageBoxView(model);
                msg.ShowDialog();
            }
        }

        private void openMenu_Click(object sender, RoutedEventArgs e) {
            OpenDrive_();
        }

        /// <summary>
        /// The owner sets these actions; each menu handler calls its action with this control and
        /// does nothing when the action is null.
        /// </summary>
        public Action<object> PreviewMenuAction { get; set; }

        public Action<object> StartMenuAction { get; set; }

        public Action<object> MakeCopiedMenuAction { get; set; }

        public Action<object> MakeNotCopiedMenuAction { get; set; }

        public Action<object> OptimizeDBMenuAction { get; set; }
        
        private void PreviewMenu_Click_1(object sender, RoutedEventArgs e) {
            if (PreviewMenuAction != null) {
                PreviewMenuAction(this);
            }
        }

        private void StartMenu_Click_1(object sender, RoutedEventArgs e) {
            if (StartMenuAction != null) {
                StartMenuAction(this);
            }
        }

        private void MakeCopiedMenu_Click(object sender, RoutedEventArgs e) {
            if (MakeCopiedMenuAction != null) {
                MakeCopiedMenuAction(this);
            }
        }

        private void MakeNotCopiedMenu_Click(object sender, RoutedEventArgs e) {
            if (MakeNotCopiedMenuAction != null) {
                MakeNotCopiedMenuAction(this);
            }
        }

        private void OptimizeDBMenu_Click(object sender, RoutedEventArgs e) {
            if (OptimizeDBMenuAction != null) {
                OptimizeDBMenuAction(this);
            }
        }

        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            UserControl uc = sender as UserControl;
            if (uc == null) {
                return;
            }

            // The menu is built fresh on every opening so its items follow the current
            // IsWpdDevice. The sender must be a UserControl, or the handler returns without
            // building a menu.
            uc.ContextMenu = new ContextMenu();
            // The "Transfer" item runs PreviewMenuAction.
            MenuItem initMenu = new MenuItem(){Header = "Transfer"};
            initMenu.Click += PreviewMenu_Click_1;
            uc.ContextMenu.Items.Add(initMenu);
            if (!IsWpdDevice) {
                uc.ContextMenu.Items.Add(new Separator());
                MenuItem openMenu = new MenuItem(){Header = "Open with Explorer"};
                openMenu.Click += openMenu_Click;
                uc.ContextMenu.Items.Add(openMenu);

                MenuItem ejectMenu = new MenuItem(){Header = "Eject"};
                ejectMenu.Click += EjectMenu_Click;
                uc.ContextMenu.Items.Add(ejectMenu);
            }

            uc.ContextMenu.Items.Add(new Separator());

            MenuItem historyMenu = new MenuItem(){Header = "Copy History"};
            // "Optimize" and "Treat as copied" appear only for lettered drives, while "Remove from
            // copy history" appears for every device.
            if (!IsWpdDevice) {
                MenuItem optimizeMenu = new MenuItem(){Header = "Optimize",ToolTip = "If a file already deleted from this media still exists as a record in the copy history database, it is unnecessary and it will delete it and prevent the database from enlarging"};
                optimizeMenu.Click += OptimizeDBMenu_Click;
                historyMenu.Items.Add(optimizeMenu);
            }
            if (!IsWpdDevice) {
                MenuItem makeCopiedMenu = new MenuItem(){Header = "Treat as copied",ToolTip = "We record the file of this media in the copy history database"};
                makeCopiedMenu.Click += MakeCopiedMenu_Click;
                historyMenu.Items.Add(makeCopiedMenu);
            }
            MenuItem MakeNotCopiedMenu = new MenuItem(){Header = "Remove from copy history",ToolTip = "We will treat it as uncopied. In other words, it erases the file of this media from the copy history database"};
            MakeNotCopiedMenu.Click += MakeNotCopiedMenu_Click;
            historyMenu.Items.Add(MakeNotCopiedMenu);
            uc.ContextMenu.Items.Add(historyMenu);
        }

    }
}
