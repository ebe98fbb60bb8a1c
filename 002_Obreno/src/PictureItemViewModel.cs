/*
 * Holds the per-file state that a WPF list shows for one photo or GPS track file: name parts,
 * camera metadata, coordinates, a place-name string, a thumbnail and selection flags. Setting
 * FullFileName splits the path into folder, base name and extension and sets the JPEG and GPS
 * flags. GetMetadata fills coordinates, dates and camera fields from GPSMark.FromImage, and it
 * must run before SetLocation or SetLocationGPSFile. Those methods read Lat, Lng and the geotag
 * flags and build Location through WebRGeocoder or the shared RefPointBase in GlobalVars. Most
 * setters raise PropertyChanged so bound views refresh.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.VisualBasic.FileIO;
using nstamper;

namespace Obreno
{
    /// <summary>
    /// Marked serializable, so the names and types of the instance fields make up its serialized
    /// shape.
    /// </summary>
    [Serializable]
    public class PictureItemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Setting FullFileName here also fills FileName, NamePath, NameMain, NameExtension, IsJPEG
        /// and IsGPS. New items start checked, and repActualyOutName starts as an empty collection
        /// while OutputFileItems stays null until assigned.
        /// </summary>
        public PictureItemViewModel(string f)
        {
            FullFileName = f;
            IsChecked = true;
            repActualyOutName = new ObservableCollection<string>();
        }

        private string m_fileName;
        /// <summary>
        /// Starting the event with an empty delegate lets OnPropertyChanged invoke it with no null
        /// check, even when no view is bound.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        private string m_fullFileName;
        /// <summary>
        /// Raises a change for OutputFileItems without replacing the collection, so bindings read
        /// it again.
        /// </summary>
        public void UpdateOutputFiles()
        {
            OnPropertyChanged("OutputFileItems");
        }

        public string FileName
        {
            get { return m_fileName; }
            set {
                m_fileName = value;
                OnPropertyChanged("FileName"); }
        }
        public string FullFileName
        {
            get { return m_fullFileName; }
            // Every name part is derived here, and NameMain, NameExtension and NamePath have no
            // setters of their own.
            set {
                m_fullFileName = value;
                OnPropertyChanged("FullFileName");

                // Only backslashes count as separators. For "C:\pics\a.b.JPG", pos1 becomes 8,
                // FileName "a.b.JPG" and NamePath "C:\pics\" with its trailing backslash; with no
                // backslash pos1 is 0, so FileName is the whole string and NamePath is "".
                int pos1 = FullFileName.LastIndexOf("\\");
                pos1++;
                FileName = FullFileName.Substring(pos1);
                m_namePath = FullFileName.Substring(0, pos1);

                // The last dot splits the name, so "a.b.JPG" gives NameMain "a.b" and
                // NameExtension "JPG"; a name with no dot keeps all of it as NameMain and has an
                // empty extension.
                int pos = FileName.LastIndexOf(".");
                if (pos != -1)
                {
                    m_nameMain = FileName.Substring(0, pos);
                    m_nameExtension = FileName.Substring(pos +1);
                }
                else
                {
                    m_nameMain = FileName;
                    m_nameExtension = "";
                }
                // The extension is compared in lower case, so "JPG" and "jpg" both set IsJPEG, but
                // "jpeg" does not. Only "gpx" and "kml" set IsGPS, and both flags are written to
                // their fields without change notification.
                string n = m_nameExtension.ToLower();
                m_isJPEG = n == "jpg";
                m_isGPS = n == "gpx" || n == "kml";
            }
        }

        private long m_fileSize;
        public long FileSize
        {
            get { return m_fileSize; }
            set
            {
                m_fileSize = value;
                OnPropertyChanged("FileSize");
            }
        }

        private ObservableCollection<OutFileItem> m_outFileItems;
        public ObservableCollection<OutFileItem> OutputFileItems
        {
            get { return m_outFileItems; }
            set
            {
                m_outFileItems = value;
                OnPropertyChanged("OutputFileItems");
            }
        }

        /// <summary>
        /// Reads the first output item, so OutputFileItems must be assigned and non-empty before
        /// this is bound or read.
        /// </summary>
        public string OutputFilesText
        { get { return m_outFileItems[0].Name; } }

        /// <summary>
        /// Returns the first entry of repActualyOutName, which needs at least one element.
        /// </summary>
        public string repActualyOutNameText
        { get { return m_repActualyOutName[0]; } }

        private ObservableCollection<string> m_repActualyOutName;
        public ObservableCollection<string> repActualyOutName {
            get { return m_repActualyOutName; }
            set {
                m_repActualyOutName = value;
                OnPropertyChanged("repActualyOutName");
            }
        }

        private string m_location;
        public string Location
        {
            get { return m_location; }
            set
            {
                m_location = value;
                OnPropertyChanged("Location");
            }
        }

        private BitmapSource m_bitmapImage;
        public BitmapSource ThumbnailBitmap
        {
            get { return m_bitmapImage; }
            set
            {
                m_bitmapImage = value;
                OnPropertyChanged("ThumbnailBitmap");
            }
        }

        private double m_lat;
        public double Lat
        {
            get { return m_lat; }
            set
            {
                m_lat = value;
                OnPropertyChanged("Lat");
            }
        }

        private double m_lng;
        public double Lng
        {
            get { return m_lng; }
            set
            {
                m_lng = value;
                OnPropertyChanged("Lng");
            }
        }

        private double m_alt;
        public double Alt
        {
            get { return m_alt; }
            set
            {
                m_alt = value;
                OnPropertyChanged("Alt");
            }
        }

        private bool m_hasGeotagByUser;
        public bool HasGeotagByUser
        {
            get { return m_hasGeotagByUser; }
            set
            {
                m_hasGeotagByUser = value;
                OnPropertyChanged("HasGeotagByUser");
            }
        }
        private bool m_hasGeotagFromGPX;
        public bool HasGeotagFromGPX
        {
            get { return m_hasGeotagFromGPX; }
            set
            {
                m_hasGeotagFromGPX = value;
                OnPropertyChanged("HasGeotagFromGPX");
            }
        }

        private DateTime m_date;
        public DateTime Date
        {
            get { return m_date; }
            set
            {
                m_date = value;
                OnPropertyChanged("Date");
            }
        }
        public DateTime DateEnd { get; set; }

        private string m_comment;
        public string Comment
        {
            get { return m_comment; }
            set
            {
                m_comment = value;
                OnPropertyChanged("Comment");
            }
        }

        private string m_title;
        public string Title
        {
            get { return m_title; }
            set
            {
                m_title = value;
                OnPropertyChanged("Title");
            }
        }

        private string m_camera;
        public string Camera
        {
            get { return m_camera; }
            set
            {
                m_camera = value;
                OnPropertyChanged("Camera");
            }
        }

        private string m_maker;
        public string Maker
        {
            get { return m_maker; }
            set
            {
                m_maker = value;
                OnPropertyChanged("Maker");
            }
        }

        private bool m_isJPEG;
        /// <summary>
        /// The setter raises no PropertyChanged, and any value set here is replaced when
        /// FullFileName is next assigned.
        /// </summary>
        public bool IsJPEG
        {
            get { return m_isJPEG; }
            set
            {
                m_isJPEG = value;
            }
        }

        private bool m_isGPS;
        public bool IsGPS
        {
            get { return m_isGPS; }
            set
            {
                m_isGPS = value;
            }
        }

        private string m_nameExtension;
        public string NameExtension
        {
            get { return m_nameExtension; }
        }

        private string m_nameMain;
        public string NameMain
        {
            get { return m_nameMain; }
        }

        private string m_namePath;
        public string NamePath
        {
            get { return m_namePath; }
        }

        public bool DonotDeleteOriginalFile { get; set; }

        //--- 以下のパラメータは写真のメタデータ、ロケータの検索結果等を格納するためのメンバ。設定ファイルには含まれない
        // これらのメンバ名やメンバの型を変更すると、フォルダに置いてあるキャッシュファイルを正常に読み込めなくなるのでその点を注意

        public void GetMetadata()
        {
            var theRefPointBase = GlobalVars.Instance.TheRefPointBase;

            // メタデータを読み出す
            var gpsMark = GPSMark.FromImage(FullFileName);
            // When GPSMark gives nothing, every metadata property keeps its earlier value.
            if (gpsMark == null)
            {
                return;
            }

            // Lat, Lng and Alt are copied even when IsGPSEnable is false, so HasGeotagFromEXIF,
            // not the coordinates, tells the location methods whether to run.
            Lat = gpsMark.Latitude;
            Lng = gpsMark.Longitude;
            Alt = gpsMark.Altitude;

            this.HasGeotagFromEXIF = gpsMark.IsGPSEnable;
            this.Title = gpsMark.Title;
            this.Comment = gpsMark.Comment;
            // Date is overwritten only when a taken-date string exists, so otherwise a new item
            // keeps DateTime's default.
            if (gpsMark.TakenDateString != null)
            {
                this.Date = gpsMark.TakenDate;
            }

            this.Camera = gpsMark.Camera;
            if (this.Camera != null)
            {
                // Colons, backslashes and slashes, which Windows does not allow in file names,
                // become underscores, so "A/B:C" becomes "A_B_C".
                this.Camera = this.Camera.Replace(":", "_");
                this.Camera = this.Camera.Replace("\\", "_");
                this.Camera = this.Camera.Replace("/", "_");
            }

            this.Maker = gpsMark.Maker;
            if (this.Maker != null)
            {
                // Split() with no arguments splits on whitespace, so "Canon Inc." gives Maker
                // "Canon", while a one-word maker is kept unchanged.
                var array = this.Maker.Split();  // 半角空白で分ける
                if (array.Length >= 2)
                {
                    this.Maker = array[0];
                    return;
                }
            }
        }



        /// <summary>
        /// Builds Location from three points: the photo's position C (Lat, Lng), the track's last
        /// point D (latEnd, lngEnd) and its farthest point E (latFar, lngFar).
        /// </summary>
        public void SetLocationGPSFile(double latFar, double lngFar, double latEnd, double lngEnd)
        {
            var theRefPointBase = GlobalVars.Instance.TheRefPointBase;
            // With no geotag source flagged, the coordinates are not used, and Location is
            // cleared.
            if (!HasGeotagFromGPX && !HasGeotagFromEXIF && !HasGeotagByUser)
            {
                Location = "";
                return;
            }
            // ロケーション割り出し
            RefPoint c=null, d=null, e=null;
            bool findJP = false;
            if (GlobalVars.Instance.TheWindowViewModel.UsesFindJP)          // Findj.jpを使用する
            {
                c = WebRGeocoder.Query(Lat, Lng);                           // 撮影場所
                d = WebRGeocoder.Query(latEnd, lngEnd);                     // GPSファイル最終点
                e = WebRGeocoder.Query(latFar, lngFar);                     // GPSファイル最遠点
                // A single failed web lookup sends all three points to the local RefPointBase, so
                // the three results always come from the same source.
                if (c == null || d == null || e == null) findJP = true;     // 一箇所でもnullだったらデータベースから検索に切り替える
            }
            else
            {
                findJP = true;
            }
            if (findJP)                                                     // データベースから検索
            {
                c = theRefPointBase.Query(Lat, Lng);                        // 撮影場所
                d = theRefPointBase.Query(latEnd, lngEnd);                  // GPSファイル最終点
                e = theRefPointBase.Query(latFar, lngFar);                  // GPSファイル最遠点
            }

            if (c != null && d != null && e != null)
            {
                // Null names become "" so the Replace calls below cannot throw, as in SetLocation.
                if (c.Name1 == null) c.Name1 = "";
                if (d.Name1 == null) d.Name1 = "";
                if (e.Name1 == null) e.Name1 = "";
                // Name0, Name1 and Name2 come from C only, and here Name1 keeps its spaces, unlike
                // in SetLocation.
                Name0 = RefPointBase.PrefName[c.PrefIndex];

                Name1 = c.Name1;
                Name2 = c.Name2;

                // The branches depend on which of C, E and D share a PrefIndex. A PrefName prefix
                // is written once for the shared group and again before each point whose PrefIndex
                // differs from C's, Name1 always has its spaces removed, and Name2 is appended
                // raw.
                if (c.PrefIndex == e.PrefIndex && e.PrefIndex == d.PrefIndex)
                {
                    // When all three points match, Location is a single place, for example
                    // PrefName "P", Name1 "A B" and Name2 "C" give "PABC".
                    if (c.Name1 == e.Name1 && c.Name1 == d.Name1 && c.Name2 == e.Name2 && c.Name2 == d.Name2)      // C==E==D
                    {
                        Location = RefPointBase.PrefName[c.PrefIndex] + c.Name1.Replace(" ", "").Trim() + c.Name2;
                    }
                    else
                    {
                        // When the points share a PrefIndex but their names differ, the result is
                        // C_E_D with one PrefName prefix, for example "PAB_EF_GH".
                        Location = RefPointBase.PrefName[c.PrefIndex] + c.Name1.Replace(" ", "").Trim() + c.Name2 + "_"  // C, E, D
                                   + e.Name1.Replace(" ", "").Trim() + e.Name2 + "_"+ d.Name1.Replace(" ", "").Trim() + d.Name2;
                    }
                }
                else if (c.PrefIndex == d.PrefIndex)
                {
                    // When E's PrefIndex differs, PrefName is inserted before E's Name1 and E's
                    // Name2 is left out.
                    Location = RefPointBase.PrefName[c.PrefIndex] + c.Name1.Replace(" ", "").Trim() + c.Name2    // C, (E), D
                                   + "_" + RefPointBase.PrefName[e.PrefIndex] + e.Name1.Replace(" ", "").Trim() + "_" + d.Name1.Replace(" ", "").Trim() + d.Name2;
                }
                else if (c.PrefIndex == e.PrefIndex)
                {
                    // When D's PrefIndex differs, E is written without PrefName or Name2, and D
                    // gets its own PrefName.
                    Location = RefPointBase.PrefName[c.PrefIndex] + c.Name1.Replace(" ", "").Trim() + c.Name2    // C, E, (D)
                                   + "_" + e.Name1.Replace(" ", "").Trim() + "_" + RefPointBase.PrefName[d.PrefIndex] + d.Name1.Replace(" ", "").Trim() + d.Name2;
                }
                else if (d.PrefIndex == e.PrefIndex)
                {
                    // This builds the same string as the C-equals-D branch, with E prefixed by its
                    // PrefName and D written without one.
                    Location = RefPointBase.PrefName[c.PrefIndex] + c.Name1.Replace(" ", "").Trim() + c.Name2    // C, (E,D)
                                   + "_" + RefPointBase.PrefName[e.PrefIndex] + e.Name1.Replace(" ", "").Trim() + "_" + d.Name1.Replace(" ", "").Trim() + d.Name2;
                }
                else
                {
                    // When all three PrefIndex values differ, both E and D carry their own
                    // PrefName, and E's Name2 is again left out.
                    Location = RefPointBase.PrefName[c.PrefIndex] + c.Name1.Replace(" ", "").Trim() + c.Name2    // C, (D), (E)
                                   + "_" + RefPointBase.PrefName[e.PrefIndex] + e.Name1.Replace(" ", "").Trim() + "_" + RefPointBase.PrefName[d.PrefIndex] + d.Name1.Replace(" ", "").Trim() + d.Name2;
                }
            }
            else Location = "";
        }

        /// <summary>
        /// Looks up one point (Lat, Lng). With UsesFindJP on, the web result is tried first and the
        /// local RefPointBase is used only when that returns null; otherwise only the local base is
        /// used.
        /// </summary>
        public void SetLocation()
        {
            var theRefPointBase = GlobalVars.Instance.TheRefPointBase;
            if (!this.HasGeotagFromGPX && !this.HasGeotagFromEXIF && !this.HasGeotagByUser)
            {
                Location = "";
                return;
            }
            if (GlobalVars.Instance.TheWindowViewModel.UsesFindJP)          // Findj.jpを使用する
            {
                RefPoint ret1 = WebRGeocoder.Query(Lat, Lng);
                if (ret1 == null)                                           // 見つからなかったらバックアップデータベースから検索
                {
                    ret1 = theRefPointBase.Query(Lat, Lng);
                }
                if (ret1 != null)
                {
                    // Null names on the returned RefPoint are replaced by "" on that object
                    // itself, so the Replace calls below cannot throw.
                    if (ret1.Name1 == null) ret1.Name1 = "";
                    if (ret1.Name2 == null) ret1.Name2 = "";
                    // Location keeps Name2 as returned, but the Name1 and Name2 properties have
                    // spaces removed, so Name1 "A B" and Name2 "C D" give Location ending "ABC D"
                    // and Name2 "CD".
                    Location = RefPointBase.PrefName[ret1.PrefIndex] + ret1.Name1.Replace(" ", "").Trim() + ret1.Name2;
                    this.Name0 = RefPointBase.PrefName[ret1.PrefIndex];
                    this.Name1 = ret1.Name1.Replace(" ", "").Trim();
                    this.Name2 = ret1.Name2.Replace(" ", "").Trim();
                }
                else Location = "";
            }
            else
            {
                RefPoint ret1 = theRefPointBase.Query(Lat, Lng);
                if (ret1 != null)
                {
                    if (ret1.Name1 == null) ret1.Name1 = "";        // 属性クリア
                    if (ret1.Name2 == null) ret1.Name2 = "";
                    Location = RefPointBase.PrefName[ret1.PrefIndex] + ret1.Name1.Replace(" ", "").Trim() + ret1.Name2;
                    this.Name0 = RefPointBase.PrefName[ret1.PrefIndex];
                    this.Name1 = ret1.Name1.Replace(" ", "").Trim();
                    this.Name2 = ret1.Name2.Replace(" ", "").Trim();
                }
                else Location = "";
            }
        }

        /// <summary>
        /// Reads the embedded thumbnail of the first JPEG frame. A missing file or a non-JPEG
        /// throws, and the exception is swallowed so ThumbnailBitmap keeps its previous value.
        /// </summary>
        public void GetThumbnail()
        {
            try
            {
                using (var filestream = new FileStream(FullFileName, FileMode.Open, FileAccess.Read))
                {
                    // DelayCreation defers decoding the full image, since only the embedded
                    // thumbnail is read.
                    var decoder = new JpegBitmapDecoder(filestream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    this.ThumbnailBitmap = decoder.Frames[0].Thumbnail;
                }
            }
            catch{} // JPEGでない場合は例外
        }

        public bool NeedsWriteGeotag { get; set; }
        /// <summary>
        /// Set by GetMetadata and read by both location methods, with no change notification.
        /// </summary>
        public bool HasGeotagFromEXIF { get; set; }

        //---------
        public string Name0 { get; set; }
        /// <summary>
        /// Name0, Name1 and Name2 are written only by SetLocation and SetLocationGPSFile, and they
        /// stay null until one of them finds a point.
        /// </summary>
        public string Name1 { get; set; }
        public string Name2 { get; set; }

        //--- DataGrid用
        private int m_AdjustSeconds;
        public int AdjustSeconds
        {
            get { return m_AdjustSeconds; }
            set
            {
                m_AdjustSeconds = value;
                OnPropertyChanged("AdjustSeconds");
            }
        }

        private bool m_isSelected;
        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                m_isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        private bool m_isChecked;
        public bool IsChecked
        {
            get { return m_isChecked; }
            set
            {
                m_isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        //--- デバイス用
        private PortableDevices.WpdItem m_wpdItemObject;
        public PortableDevices.WpdItem WpdItemObject
        {
            get { return m_wpdItemObject; }
            set
            {
                m_wpdItemObject = value;
                OnPropertyChanged("WpdItemObject");
            }
        }

        public bool CopyOK { get; set; }
        public string MediaID { get; set; }  // id of a file in database

        public bool RenameMode { get; set; }


        //--- ベースメソッド
        protected void OnPropertyChanged(string i_name)
        {
            // The empty-delegate initializer means this never sees a null event.
            PropertyChanged(this, new PropertyChangedEventArgs(i_name));
        }
    }
}
