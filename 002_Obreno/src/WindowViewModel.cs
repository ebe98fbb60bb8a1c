using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows;
using PortableDevices;

namespace Obreno
{
    /// <summary>
    /// The main window's model: the transfer rules and options, saved between runs, and the work
    /// the window hands on: listing, copying and the copy history. Nothing here touches a WPF
    /// control.
    /// </summary>
    [Serializable]
    public class WindowViewModel : INotifyPropertyChanged
    {
        private const string SettingsFileName = "Obreno_settings.dat";

        private ObservableCollection<CopierViewModel> m_copiers = new ObservableCollection<CopierViewModel>();
        private WindowSettings m_windowSettings = new WindowSettings();
        private bool m_usesFindJP;
        private bool m_transferJpegInNotDCIM;
        private string m_eventName = "";
        [NonSerialized] private bool m_isDirty;
        [NonSerialized] private Window m_theMainWindow;
        [NonSerialized] private string m_macroSample;

        public ObservableCollection<CopierViewModel> Copiers
        {
            get { return m_copiers; }
        }

        public WindowSettings WindowSettings
        {
            get { return m_windowSettings; }
        }

        /// <summary>
        /// Set by every change to a rule or option; the window saves the settings while it is set.
        /// </summary>
        public bool IsDirty
        {
            get { return m_isDirty; }
            set { m_isDirty = value; }
        }

        public Window TheMainWindow
        {
            get { return m_theMainWindow; }
            set { m_theMainWindow = value; }
        }

        /// <summary>
        /// A sample name made by the rule whose output macro changed last.
        /// </summary>
        public string MacroSample
        {
            get { return m_macroSample; }
            set { m_macroSample = value; OnPropertyChanged("MacroSample"); }
        }

        /// <summary>
        /// Place names come from finds.jp first, and from the local data when it has no answer.
        /// </summary>
        public bool UsesFindJP
        {
            get { return m_usesFindJP; }
            set { m_usesFindJP = value; OnPropertyChanged("UsesFindJP"); IsDirty = true; }
        }

        /// <summary>
        /// JPEG files outside DCIM are transferred too, and a card without DCIM counts.
        /// </summary>
        public bool TransferJpegInNotDCIM
        {
            get { return m_transferJpegInNotDCIM; }
            set { m_transferJpegInNotDCIM = value; OnPropertyChanged("TransferJpegInNotDCIM"); IsDirty = true; }
        }

        /// <summary>
        /// The event name that %V gives.
        /// </summary>
        public string EventName
        {
            get { return m_eventName; }
            set { m_eventName = value; OnPropertyChanged("EventName"); IsDirty = true; }
        }

        /// <summary>
        /// The last rule is kept: without a rule none can be duplicated.
        /// </summary>
        public void RemoveCopier(CopierViewModel i_copier)
        {
            if (Copiers.Count <= 1) return;
            Copiers.Remove(i_copier);
            IsDirty = true;
        }

        /// <summary>
        /// The copy is inserted right after its source.
        /// </summary>
        public void DuplicateCopier(CopierViewModel i_copier)
        {
            Copiers.Insert(Copiers.IndexOf(i_copier) + 1, i_copier.GetClone());
            IsDirty = true;
        }

        /// <summary>
        /// A file of that name in the user's application data folder, under Obreno, which is
        /// created when missing.
        /// </summary>
        public static string CreateDatFileName(string i_name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obreno");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, i_name);
        }

        /// <summary>
        /// The settings of the last run, or one default rule when there are none, made the
        /// window's model in GlobalVars.
        /// </summary>
        public static WindowViewModel Load()
        {
            WindowViewModel model = null;
            try
            {
                using (var stream = File.OpenRead(CreateDatFileName(SettingsFileName)))
                {
                    model = (WindowViewModel)new BinaryFormatter().Deserialize(stream);
                }
            }
            catch (Exception)
            {
                model = null;
            }

            bool isNew = model == null;
            if (isNew)
            {
                model = new WindowViewModel();
            }
            // Set before any rule is made: a rule's Outname writes the sample here.
            GlobalVars.Instance.TheWindowViewModel = model;
            if (isNew)
            {
                model.Copiers.Add(new CopierViewModel {
                    ParentViewModel = model, Name = "Pictures", IsCopyEnable = true, ExtensionsText = "JPG",
                    Outname = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), @"%Y\%Y-%m-%d\%o"),
                    ResizeWidth = 1600, ResizeHeight = 1200, BurnTextMacro = "%Y/%m/%d %H:%M", BurnTextFontSize = 32, BurnTextMarginSize = 16,
                    PostProcessFile = "", PostProcessMacro = "" });
            }
            model.IsDirty = false;
            return model;
        }

        public void Save()
        {
            using (var stream = File.Create(CreateDatFileName(SettingsFileName)))
            {
                new BinaryFormatter().Serialize(stream, this);
            }
            IsDirty = false;
        }

        //--- 転送

        private IEnumerable<CopierViewModel> RulesFor_(string i_fileName)
        {
            string ext = Path.GetExtension(i_fileName).TrimStart('.').ToUpper();
            return Copiers.Where(c => c.IsCopyEnable && c.Extensions.Contains(ext));
        }

        /// <summary>
        /// The files of a card that an enabled rule takes: those under DCIM and, with
        /// TransferJpegInNotDCIM, JPEG files anywhere. Folders that can't be read are passed over.
        /// </summary>
        public List<string> CardFiles(string i_root)
        {
            var files = new List<string>();
            AddFiles_(Path.Combine(i_root, "DCIM"), files, f => RulesFor_(f).Any());
            if (TransferJpegInNotDCIM)
            {
                var inDcim = new HashSet<string>(files);
                AddFiles_(i_root, files, f => !inDcim.Contains(f) && Path.GetExtension(f).ToUpper() == ".JPG" && RulesFor_(f).Any());
            }
            return files;
        }

        private static void AddFiles_(string i_dir, List<string> o_files, Func<string, bool> i_takes)
        {
            try
            {
                o_files.AddRange(Directory.GetFiles(i_dir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Where(i_takes).ToList());
                foreach (string dir in Directory.GetDirectories(i_dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    AddFiles_(dir, o_files, i_takes);
                }
            }
            catch (Exception)
            {
                // A missing DCIM, or a folder such as "System Volume Information"
            }
        }

        /// <summary>
        /// The card's files not yet in the copy history, ready for the confirmation list.
        /// </summary>
        public List<PictureItemViewModel> ListCard(string i_root, GPSTracks i_tracks)
        {
            var items = new List<PictureItemViewModel>();
            string mediaId = Logdb.GetMediaID(i_root);
            Logdb.Begin();
            try
            {
                foreach (string file in CardFiles(i_root))
                {
                    if (Logdb.CanSkip(new FileInfo(file))) continue;
                    items.Add(new PictureItemViewModel(file) { MediaID = mediaId });
                }
            }
            finally
            {
                Logdb.End();
            }
            Prepare_(items, i_tracks);
            return items;
        }

        /// <summary>
        /// The device's files not yet in the copy history, each downloaded into a folder of its
        /// own under TempDir first. Its media ID is the device ID.
        /// </summary>
        public List<PictureItemViewModel> ListDevice(WPDDrive i_drive, string i_deviceID, GPSTracks i_tracks)
        {
            var items = new List<PictureItemViewModel>();
            Logdb.Begin();
            try
            {
                List<WpdItem> wpdItems = i_drive.GetItems(CancellationToken.None, i_deviceID, null, null);
                i_drive.ConnectAll();
                PortableDevice device = i_drive.GetDevice(i_deviceID);
                foreach (WpdItem wpdItem in wpdItems)
                {
                    if (!RulesFor_(wpdItem.OriginalFileName).Any()) continue;
                    if (Logdb.CanSkip(wpdItem.FileName + "." + wpdItem.Extensiton, wpdItem.Date, wpdItem.Size)) continue;
                    string dir = Path.Combine(GlobalVars.Instance.TempDir, "wpd", items.Count.ToString());
                    Directory.CreateDirectory(dir);
                    string temp = Path.Combine(dir, wpdItem.OriginalFileName);
                    if (!i_drive.Copy(device, wpdItem, temp)) continue;
                    items.Add(new PictureItemViewModel(temp) { MediaID = i_deviceID, WpdItemObject = wpdItem });
                }
            }
            finally
            {
                i_drive.DisconnectAll();
                Logdb.End();
            }
            Prepare_(items, i_tracks);
            return items;
        }

        /// <summary>
        /// Reads each item's size, date and metadata, loads its GPS tracks into i_tracks, places
        /// it and names its outputs.
        /// </summary>
        private void Prepare_(List<PictureItemViewModel> items, GPSTracks i_tracks)
        {
            foreach (var item in items)
            {
                var info = new FileInfo(item.FullFileName);
                item.FileSize = info.Length;
                item.Date = info.LastWriteTime;
                item.GetMetadata();
                if (item.IsGPS)
                {
                    try
                    {
                        i_tracks.AddFile(item.FullFileName);
                    }
                    catch (Exception)
                    {
                        // Not a track that can be read; it is listed all the same.
                    }
                }
            }

            foreach (var item in items)
            {
                if (item.IsGPS)
                {
                    PlaceTrackFile_(item, i_tracks);
                }
                else
                {
                    double lat, lng, alt;
                    if (!item.HasGeotagFromEXIF && i_tracks.Query(item.Date.AddSeconds(item.AdjustSeconds), out lat, out lng, out alt))
                    {
                        item.Lat = lat;
                        item.Lng = lng;
                        item.Alt = alt;
                        item.HasGeotagFromGPX = true;
                    }
                    item.SetLocation();
                }
                item.OutputFileItems = new ObservableCollection<OutFileItem>(RulesFor_(item.FileName).Select(c => new OutFileItem {
                    Copier = c,
                    Name = c.Convert(item.FileName, item.Date, item.Maker, item.Camera, item.Location, item.AdjustSeconds, EventName, item.Name0, item.Name1, item.Name2) }));
            }
        }

        /// <summary>
        /// A track file stands at its first point and is named after that point, the point of the
        /// tracks nearest the middle of its first and last points, and its last point.
        /// </summary>
        private static void PlaceTrackFile_(PictureItemViewModel item, GPSTracks i_tracks)
        {
            var points = i_tracks.Tracks.Where(t => t.Name == item.FullFileName).SelectMany(t => t.TrackPoints).ToList();
            if (points.Count == 0)
            {
                item.SetLocation();
                return;
            }
            TrackPoint first = points[0], last = points[points.Count - 1];
            item.Lat = first.Latitude;
            item.Lng = first.Longtude;
            item.Alt = first.Altitude;
            item.HasGeotagFromGPX = true;
            double latFar, lngFar;
            i_tracks.QueryFar(first.Latitude, first.Longtude, last.Latitude, last.Longtude, out latFar, out lngFar);
            item.SetLocationGPSFile(latFar, lngFar, last.Latitude, last.Longtude);
        }

        /// <summary>
        /// Copies each checked item to each of its output names, then resizes and stamps the copy
        /// and runs the post-process where its rule says so. An existing file is not replaced:
        /// the copy gets "_1", "_2" ... before its extension. Items copied whole are recorded in
        /// the copy history; the count of them is returned. i_done is called after each item.
        /// </summary>
        public int Transfer(List<PictureItemViewModel> items, Action<PictureItemViewModel> i_done)
        {
            var records = new List<Logdb.RecordInfo>();
            foreach (var item in items.Where(i => i.IsChecked))
            {
                var names = new List<string>();
                item.CopyOK = item.OutputFileItems.Count > 0;
                foreach (OutFileItem output in item.OutputFileItems)
                {
                    try
                    {
                        string name = FreeName_(output.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(name));
                        File.Copy(item.FullFileName, name);
                        names.Add(name);
                        CopierViewModel c = output.Copier;
                        if (c.ResizerActive && item.IsJPEG)
                        {
                            string text = c.Convert(c.BurnTextMacro ?? "", item.FileName, item.Date, item.Maker, item.Camera, item.Location, item.AdjustSeconds, EventName, item.Name0, item.Name1, item.Name2, false);
                            Run_(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nstamper.exe"),
                                "\"" + name + "\" \"" + name + "\" " + c.ResizeWidth + " " + c.ResizeHeight + " \"" + text + "\" " + c.BurnTextFontSize + " " + c.BurnTextMarginSize);
                        }
                        if (c.PostProcessActive)
                        {
                            // %o and %e give the copy's path and extension here.
                            Run_(c.PostProcessFile, c.Convert(c.PostProcessMacro ?? "", name, item.Date, item.Maker, item.Camera, item.Location, item.AdjustSeconds, EventName, item.Name0, item.Name1, item.Name2, false));
                        }
                    }
                    catch (Exception)
                    {
                        item.CopyOK = false;
                    }
                }
                item.repActualyOutName = new ObservableCollection<string>(names);
                if (item.CopyOK)
                {
                    records.Add(Logdb.getRecordInfo(item, item.WpdItemObject));
                }
                if (i_done != null) i_done(item);
            }
            Logdb.WriteToSkipDataBase(records);
            return records.Count;
        }

        private static string FreeName_(string i_name)
        {
            string name = i_name;
            for (int n = 1; File.Exists(name); n++)
            {
                name = Path.Combine(Path.GetDirectoryName(i_name), Path.GetFileNameWithoutExtension(i_name) + "_" + n + Path.GetExtension(i_name));
            }
            return name;
        }

        private static void Run_(string i_program, string i_arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(i_program, i_arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
            }
        }

        //--- コピー履歴

        /// <summary>
        /// Drops the records of the card whose files are gone; returns how many.
        /// </summary>
        public int OptimizeHistory(string i_root)
        {
            Logdb.Begin();
            try
            {
                return Logdb.DeleteUnsedRecord(Logdb.GetMediaID(i_root), i_root).Count;
            }
            finally
            {
                Logdb.End();
            }
        }

        /// <summary>
        /// Drops every record of the media; returns how many.
        /// </summary>
        public int RemoveFromHistory(string i_mediaId, string i_root)
        {
            Logdb.Begin();
            try
            {
                return Logdb.DeleteUnsedRecord(i_mediaId, i_root, true).Count;
            }
            finally
            {
                Logdb.End();
            }
        }

        /// <summary>
        /// Records every file of the card that an enabled rule takes, and that is not recorded
        /// yet, as copied; returns how many.
        /// </summary>
        public int TreatAsCopied(string i_root)
        {
            string mediaId = Logdb.GetMediaID(i_root);
            List<Logdb.RecordInfo> records;
            Logdb.Begin();
            try
            {
                records = CardFiles(i_root).Where(f => !Logdb.CanSkip(new FileInfo(f))).Select(f => Logdb.getRecordInfo(new PictureItemViewModel(f) {
                    MediaID = mediaId, OutputFileItems = new ObservableCollection<OutFileItem>() })).ToList();
            }
            finally
            {
                Logdb.End();
            }
            Logdb.WriteToSkipDataBase(records);
            return records.Count;
        }

        [field: NonSerialized] public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string i_name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(i_name));
            }
        }
    }
}
