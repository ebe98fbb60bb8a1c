/*
 * Ties the settings model, the drive watcher, the portable-device poller, the GPS tracks and the
 * clock to the window, and drives them all from a one-second DispatcherTimer. Each tick sets the
 * clock digits and refreshes the drive watcher. Every fifth tick it also updates free-space texts
 * and polls devices, removes faded tiles, and saves when the model is dirty. Card and device tiles
 * call back into Transfer_, which lists new pictures on a worker task, shows ConfirmWindow and
 * lets its Start run Copy_. m_isBusy is shared state: while one tile is listed or copied, it
 * blocks a second transfer and device polling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PortableDevices;

namespace Obreno
{
    /// <summary>
    /// The main window: the transfer rules and options, a tile for each card and device, the
    /// status and count LEDs, the clock and the log. The work itself is done by WindowViewModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly WindowViewModel m_model;
        private readonly DriveWatcher m_driveWatcher = new DriveWatcher();
        private readonly WPDDrive m_wpdDrive = new WPDDrive();
        private readonly GPSTracks m_tracks = new GPSTracks();
        private readonly LCD57TimeViewModel m_clock = new LCD57TimeViewModel();
        private readonly DispatcherTimer m_timer = new DispatcherTimer();
        /// <summary>
        /// Counts timer ticks so some work runs only on ticks 0, 5, 10 and so on. The first call
        /// from Loaded has m_ticks 0, so devices are polled at once rather than after five seconds.
        /// </summary>
        private int m_ticks;
        /// <summary>
        /// Set while a tile is listed or copied; devices are not polled meanwhile.
        /// </summary>
        private bool m_isBusy;

        public MainWindow()
        {
            InitializeComponent();
            // The model is loaded before anything reads it: DataContext, the watcher option and
            // RestoreSettings_ all depend on it.
            m_model = WindowViewModel.Load();
            m_model.TheMainWindow = this;
            m_model.PropertyChanged += Model_PropertyChanged;
            DataContext = m_model;
            Clock.DataContext = m_clock;
            // Called after InitializeComponent, because it sets MainGrid rows and columns that
            // exist only then.
            RestoreSettings_();

            m_driveWatcher.MultiInserted = Drives_Inserted;
            m_driveWatcher.MultiEjected = Drives_Ejected;
            // Gives the watcher the option's starting value. Later changes reach it through
            // Model_PropertyChanged.
            m_driveWatcher.TransferJpegInNotDCIM = m_model.TransferJpegInNotDCIM;
            m_timer.Interval = TimeSpan.FromSeconds(1);
            m_timer.Tick += Timer_Tick;
            // The rest of the start-up waits for Loaded, since the LEDs and the log need their
            // templates first.
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The LEDs show a text only once their templates are applied.
            StatusLED.Text = "READY";
            // Padding keeps the count LED four characters wide. For example, 0 shows as "   0" and
            // 12 shows as "  12".
            CountLED.Text = "0".PadLeft(4);
            Log_("Obreno started");
            string gpx = m_model.WindowSettings.LastLoadGPX;
            // A track file that no longer exists is skipped without a log line. LoadTrack_ would
            // have logged an error for it.
            if (!String.IsNullOrEmpty(gpx) && File.Exists(gpx))
            {
                LoadTrack_(gpx);
            }
            m_driveWatcher.Start();
            // One tick is run at once, so the clock, the device tiles and the free-space texts
            // appear without waiting a second.
            Timer_Tick(null, null);
            m_timer.Start();
        }

        private void Log_(string i_text, Brush i_brush = null)
        {
            Log.PutMessage(i_text, i_brush ?? Brushes.White);
        }

        //--- ウィンドウ設定

        private void RestoreSettings_()
        {
            WindowSettings s = m_model.WindowSettings;
            // A zero size means nothing was saved yet, for example on the first run, so the XAML
            // sizes stay.
            if (s.Width > 0 && s.Height > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = s.Left;
                Top = s.Top;
                Width = s.Width;
                Height = s.Height;
            }
            // Saved as pixels, restored as star weights, so the parts keep their shares when the
            // window is resized.
            if (s.Row0Height > 0 && s.Row2Height > 0)
            {
                // Only rows 0 and 2 and columns 0 and 2 are weighted. For example, saved heights
                // of 300 and 100 pixels become 300* and 100*, a 3:1 split at any window height.
                MainGrid.RowDefinitions[0].Height = new GridLength(s.Row0Height, GridUnitType.Star);
                MainGrid.RowDefinitions[2].Height = new GridLength(s.Row2Height, GridUnitType.Star);
            }
            if (s.Column0Width > 0 && s.Column2Width > 0)
            {
                MainGrid.ColumnDefinitions[0].Width = new GridLength(s.Column0Width, GridUnitType.Star);
                MainGrid.ColumnDefinitions[2].Width = new GridLength(s.Column2Width, GridUnitType.Star);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WindowSettings s = m_model.WindowSettings;
            // When the window is maximized or minimized, RestoreBounds gives the normal bounds.
            // Without it, a maximized size would be saved and restored as a normal window.
            Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            s.Left = bounds.Left;
            s.Top = bounds.Top;
            s.Width = bounds.Width;
            s.Height = bounds.Height;
            // Actual pixel sizes are stored here; RestoreSettings_ reads them back as star
            // weights.
            s.Row0Height = MainGrid.RowDefinitions[0].ActualHeight;
            s.Row2Height = MainGrid.RowDefinitions[2].ActualHeight;
            s.Column0Width = MainGrid.ColumnDefinitions[0].ActualWidth;
            s.Column2Width = MainGrid.ColumnDefinitions[2].ActualWidth;
            // Saves straight away on closing rather than waiting for the timer to see IsDirty.
            Save_();
        }

        /// <summary>
        /// A failed save is only logged, so neither closing nor the timer tick is stopped by it.
        /// </summary>
        private void Save_()
        {
            try
            {
                m_model.Save();
            }
            catch (Exception ex)
            {
                Log_("Settings not saved: " + ex.Message, Brushes.Red);
            }
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only this option is forwarded, because the watcher keeps its own copy of it.
            if (e.PropertyName == "TransferJpegInNotDCIM")
            {
                m_driveWatcher.TransferJpegInNotDCIM = m_model.TransferJpegInNotDCIM;
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Six digits, one per clock cell. For example, 09:05:30 gives "090530", so I0 is "0",
            // I1 is "9" and I5 is "0".
            string now = DateTime.Now.ToString("HHmmss");
            m_clock.I0 = now.Substring(0, 1);
            m_clock.I1 = now.Substring(1, 1);
            m_clock.I2 = now.Substring(2, 1);
            m_clock.I3 = now.Substring(3, 1);
            m_clock.I4 = now.Substring(4, 1);
            m_clock.I5 = now.Substring(5, 1);

            m_driveWatcher.Refresh();
            if (m_ticks % 5 == 0)
            {
                // Only rules with an Outname get their free-space text updated.
                foreach (var copier in m_model.Copiers.Where(c => c.Outname != null))
                {
                    copier.UpdateDriveLeftText();
                }
                // While a tile is being listed or copied, devices are not polled, so the tiles do
                // not change under the transfer.
                if (!m_isBusy)
                {
                    RefreshDevices_();
                }
            }
            m_ticks++;

            // Tiles that have faded out go.
            foreach (var tile in Tiles_().Where(t => t.Stat == DriveItemControl.E_DriveStat.NOTREADY).ToList())
            {
                TilePanel.Children.Remove(tile);
            }
            // With no tiles left, the blinker goes to standby.
            TileBlinker.IsStanbyed = TilePanel.Children.Count == 0;

            // IsDirty is set by ConfirmWindow on closing and by LoadTrack_, so such changes are
            // saved on the next tick.
            if (m_model.IsDirty)
            {
                Save_();
            }
        }

        //--- タイル

        /// <summary>
        /// The Blinker's content; it can't be named in XAML, since Blinker has XAML of its own.
        /// </summary>
        private WrapPanel TilePanel
        {
            // The cast throws if the Blinker's content is ever anything other than a WrapPanel.
            get { return (WrapPanel)TileBlinker.Content; }
        }

        private IEnumerable<DriveItemControl> Tiles_()
        {
            return TilePanel.Children.OfType<DriveItemControl>();
        }

        /// <summary>
        /// Tiles shown or fading in, not those fading out.
        /// </summary>
        private IEnumerable<DriveItemControl> LiveTiles_()
        {
            // The duplicate checks use only these tiles. A card inserted again while its old tile
            // is still fading out therefore gets a new tile.
            return Tiles_().Where(t => t.Stat == DriveItemControl.E_DriveStat.APPERING || t.Stat == DriveItemControl.E_DriveStat.READY);
        }

        private DriveItemControl NewTile_()
        {
            // WPF opens only a menu that is already set; ContextMenuOpening replaces this one.
            var tile = new DriveItemControl { Margin = new Thickness(4), ContextMenu = new ContextMenu() };
            // Each context-menu action receives the tile as its sender.
            tile.PreviewMenuAction = Transfer_;
            tile.MakeCopiedMenuAction = TreatAsCopied_;
            tile.MakeNotCopiedMenuAction = RemoveFromHistory_;
            tile.OptimizeDBMenuAction = Optimize_;
            TilePanel.Children.Add(tile);
            return tile;
        }

        private void Drives_Inserted(List<DriveInfo> i_drives)
        {
            foreach (var drive in i_drives)
            {
                string root = drive.RootDirectory.FullName;
                // Cards are matched by root path, such as "E:\", so a drive already shown is not
                // added twice.
                if (LiveTiles_().Any(t => !t.IsWpdDevice && t.FullDriveText == root)) continue;

                // Sizes are shown in decimal gigabytes. For example, 64,000,000,000 bytes total
                // with 16,000,000,000 free gives "64.0GB", "16.0GB Free" and 75 percent used. A
                // zero total gives 0 instead of dividing by zero.
                double total = drive.TotalSize;
                double free = drive.AvailableFreeSpace;
                var tile = NewTile_();
                tile.Init(root, drive.VolumeLabel, root + " " + drive.VolumeLabel + " (" + drive.DriveFormat + ")",
                          (total / 1000000000.0).ToString("F1") + "GB", false, root,
                          (free / 1000000000.0).ToString("F1") + "GB Free", total > 0 ? (total - free) * 100.0 / total : 0);
                tile.Insert();
                Log_(root + " inserted");
            }
        }

        private void Drives_Ejected(List<DriveInfo> i_readyDrives)
        {
            // The list holds the drives still ready, so any card tile whose root is missing from
            // it is ejected.
            var roots = i_readyDrives.Select(d => d.RootDirectory.FullName).ToList();
            // ToList is needed because Eject can change the tile's Stat, which LiveTiles_ filters
            // on.
            foreach (var tile in LiveTiles_().Where(t => !t.IsWpdDevice && !roots.Contains(t.FullDriveText)).ToList())
            {
                tile.Eject();
                Log_(tile.FullDriveText + " ejected");
            }
        }

        private void RefreshDevices_()
        {
            try
            {
                m_wpdDrive.FetchDevices();
            }
            catch (Exception)
            {
                // If fetching fails, this poll is skipped; it is tried again five ticks later.
                return;
            }
            var devices = m_wpdDrive.WpdDeviceInfoList;
            foreach (var device in devices)
            {
                // Devices are matched by their ID, not their name, so two devices with the same
                // name each get a tile.
                if (LiveTiles_().Any(t => t.IsWpdDevice && t.wpdDeviceID == device.ID)) continue;
                var tile = NewTile_();
                tile.wpdDeviceID = device.ID;
                tile.Init(device.Name, "", device.Name, "", true, device.ID, "", 0);
                tile.Insert();
                Log_(device.Name + " connected");
            }
            // Any device tile whose ID is no longer in the fetched list is ejected.
            foreach (var tile in LiveTiles_().Where(t => t.IsWpdDevice && !devices.Any(d => d.ID == t.wpdDeviceID)).ToList())
            {
                tile.Eject();
                Log_(tile.DriveText + " disconnected");
            }
        }

        //--- 転送

        private async void Transfer_(object sender)
        {
            var tile = (DriveItemControl)sender;
            // A second click during a listing or copy is ignored.
            if (m_isBusy) return;
            m_isBusy = true;
            // The tile's values are read here on the UI thread, so the worker task below does not
            // touch the control.
            bool isWpdDevice = tile.IsWpdDevice;
            string deviceID = tile.wpdDeviceID;
            string root = tile.FullDriveText;
            StatusLED.Text = "LIST";
            Log_("Listing " + tile.DriveText);
            try
            {
                // Listing runs on a worker task, and the window keeps responding meanwhile.
                List<PictureItemViewModel> items = await Task.Run(() => isWpdDevice
                    ? m_model.ListDevice(m_wpdDrive, deviceID, m_tracks)
                    : m_model.ListCard(root, m_tracks));
                foreach (var item in items)
                {
                    // After the await, this runs back on the UI thread.
                    item.GetThumbnail();
                }
                Log_(items.Count + " new files on " + tile.DriveText);
                StatusLED.Text = items.Count > 0 ? "WAIT" : "NO FILE";
                if (items.Count > 0)
                {
                    var confirm = new ConfirmWindow(items, m_model.WindowSettings) { Owner = this };
                    confirm.StartAction = () => Copy_(items);
                    confirm.ShowDialog();
                    // If Start was pressed, Copy_ has already set DONE or ERROR. If the dialog was
                    // closed without starting, WAIT goes back to READY.
                    if (StatusLED.Text == "WAIT") StatusLED.Text = "READY";
                }
            }
            catch (Exception ex)
            {
                StatusLED.Text = "ERROR";
                Log_(ex.Message, Brushes.Red);
            }
            finally
            {
                // The busy flag is cleared even after an error, so polling and transfers resume.
                m_isBusy = false;
            }
        }

        private async Task Copy_(List<PictureItemViewModel> items)
        {
            StatusLED.Text = "COPY";
            CountLED.Text = "0".PadLeft(4);
            TileBlinker.IsBlinking = true;
            int done = 0;
            // The per-file callback is called from the worker task. BeginInvoke moves it to the UI
            // thread, so done and the LEDs change only there.
            int copied = await Task.Run(() => m_model.Transfer(items, item => Dispatcher.BeginInvoke(new Action(() =>
            {
                done++;
                CountLED.Text = done.ToString().PadLeft(4);
                Log_((item.CopyOK ? "" : "FAILED ") + item.FileName + " > " + String.Join(", ", item.repActualyOutName),
                     item.CopyOK ? Brushes.White : Brushes.Red);
            }))));
            TileBlinker.IsBlinking = false;
            // DONE requires every checked item to have been copied. For example, 10 checked items
            // with 9 copied gives ERROR.
            StatusLED.Text = copied == items.Count(i => i.IsChecked) ? "DONE" : "ERROR";
            Log_(copied + " files copied");
        }

        private void LoadTrack_(string i_fileName)
        {
            try
            {
                // The number of track points read is returned and logged.
                int points = m_tracks.AddFile(i_fileName);
                // The track loaded again at start is already the one saved.
                if (m_model.WindowSettings.LastLoadGPX != i_fileName)
                {
                    m_model.WindowSettings.LastLoadGPX = i_fileName;
                    m_model.IsDirty = true;
                }
                Log_(points + " track points from " + Path.GetFileName(i_fileName));
            }
            catch (Exception ex)
            {
                Log_(ex.Message, Brushes.Red);
            }
        }

        private void LoadGpsMenu_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "GPS track (*.gpx;*.kml)|*.gpx;*.kml" };
            if (dialog.ShowDialog(this) == true)
            {
                LoadTrack_(dialog.FileName);
            }
        }

        //--- コピー履歴

        private void History_(string i_what, Func<int> i_action)
        {
            try
            {
                Log_(i_what + ": " + i_action() + " files");
            }
            catch (Exception ex)
            {
                Log_(ex.Message, Brushes.Red);
            }
        }

        private void Optimize_(object sender)
        {
            var tile = (DriveItemControl)sender;
            History_("Optimized " + tile.DriveText, () => m_model.OptimizeHistory(tile.FullDriveText));
        }

        private void TreatAsCopied_(object sender)
        {
            var tile = (DriveItemControl)sender;
            History_("Treated as copied " + tile.DriveText, () => m_model.TreatAsCopied(tile.FullDriveText));
        }

        private void RemoveFromHistory_(object sender)
        {
            var tile = (DriveItemControl)sender;
            if (tile.IsWpdDevice)
            {
                // Device history is keyed by the device ID with an empty path. Card history is
                // keyed by the media ID that Logdb.GetMediaID gives for the root, together with
                // the root itself.
                History_("Removed from copy history " + tile.DriveText, () => m_model.RemoveFromHistory(tile.wpdDeviceID, ""));
            }
            else
            {
                History_("Removed from copy history " + tile.DriveText, () => m_model.RemoveFromHistory(Logdb.GetMediaID(tile.FullDriveText), tile.FullDriveText));
            }
        }

        private string ShowMessage_(string i_mode, string i_buttonSet, string i_title, string i_text)
        {
            var box = new nyMessageBoxView(new nyMessageBoxViewModel {
                Mode = i_mode, ButtonSet = i_buttonSet, TitleText = i_title, MessageText = i_text });
            box.Owner = this;
            box.ShowDialog();
            return box.Result;
        }

        private void HistoryInfoMenu_Click(object sender, RoutedEventArgs e)
        {
            Logdb.Begin();
            Logdb.Info info = Logdb.GetInfo();
            Logdb.End();
            // A null info means no history exists yet. Otherwise the record count and size are
            // shown, followed by the database path and its size.
            ShowMessage_("Info", "OK", "Copy history", info == null ? "There is no copy history yet." :
                info.records + " records of " + info.size + " bytes\n" + info.db + "\n" + info.dbSize + " bytes");
        }

        private void HistoryExportMenu_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = "Text (*.txt)|*.txt", FileName = "CopyHistory.txt" };
            if (dialog.ShowDialog(this) == true)
            {
                try
                {
                    Logdb.CreateRecordText(dialog.FileName);
                    Log_("Copy history exported to " + dialog.FileName);
                }
                catch (Exception ex)
                {
                    Log_(ex.Message, Brushes.Red);
                }
            }
        }

        private void HistoryDeleteMenu_Click(object sender, RoutedEventArgs e)
        {
            // Only a "Yes" result deletes the history; any other result from the box keeps it.
            if (ShowMessage_("Warn", "YesNo", "Confirmation", "Delete the whole copy history? Every file will count as not copied.") == "Yes")
            {
                Logdb.Destroy();
                Log_("Copy history deleted");
            }
        }
    }
}
