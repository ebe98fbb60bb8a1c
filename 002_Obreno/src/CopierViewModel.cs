/*
 * Holds the settings of one transfer rule: an output-name macro, target extensions, resize, text
 * burn-in and post-process options. Each setter stores its value, raises PropertyChanged and sets
 * ParentViewModel.IsDirty, so ParentViewModel must be assigned before any setter runs. Convert
 * expands the macro tokens into a file name, and the Outname setter uses it to show a sample name
 * in the shared window view model. ExtensionsText and Extensions stay in sync through
 * UpdateExtensions_. The delete and duplicate commands hand the work back to the parent.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace Obreno {
	/// <summary>
	/// Commands, selection and the event are NonSerialized, so after deserialization they start
	/// empty and the commands are rebuilt on first access.
	/// </summary>
	[Serializable]
	public class CopierViewModel : INotifyPropertyChanged {
		// 親のビューモデルへの参照
		public WindowViewModel ParentViewModel { get; set; }

		// ローカル変数群
		private List<string> m_extensions;
		[NonSerialized] private ICommand m_DeleteCopierCommand;
		[NonSerialized] private ICommand m_DuplicateCopierCommand;
		private string m_outname;
		private bool m_isCopyEnable;
		private string m_extensionsText;
		/// <summary>
		/// Stays null until UpdateDriveLeftText runs.
		/// </summary>
		private string m_driveLeftText = null;
		private int m_resizeWidth;
		private int m_resizeHeight;
		private bool m_resizerActive;
		private string m_burnTextMacro;
		private int m_burnTextFontSize;
		private int m_burnTextMarginSize;
		private string m_postProcessFile;
		private string m_postProcessMacro;
		private bool m_postProcessActive;
		private string m_name;

		// コピーのインデックス値
		public int Index { get; set; }

		public CopierViewModel GetClone() {
			// ParentViewModel is listed first in the initializer because every later setter marks
			// it dirty. Setting Outname also refreshes the macro sample. Index, IsSelected and the
			// commands are not copied.
			CopierViewModel clone = new CopierViewModel { ParentViewModel = ParentViewModel,
				Name = Name, BurnTextFontSize = BurnTextFontSize, BurnTextMarginSize = BurnTextMarginSize, BurnTextMacro = BurnTextMacro,
				ExtensionsText = ExtensionsText, IsCopyEnable = IsCopyEnable, Outname = Outname,
				PostProcessFile = PostProcessFile, PostProcessMacro = PostProcessMacro, PostProcessActive = PostProcessActive, 
				ResizeHeight = ResizeHeight, ResizerActive = ResizerActive, ResizeWidth = ResizeWidth
			};
			return clone;
		}

		// 変換ドライブの空き容量確認
		public void UpdateDriveLeftText() {
			// Reset first, so a path with no drive letter leaves "-" shown.
			DriveLeftText = "-";
			// Needs at least a letter and a colon: "D:\Photos" passes, while "\\server\share"
			// stops at the colon check.
			if (Outname.Length <= 1) {
				return;
			}
			if (Outname[1] != ':') {
				return;
			}
			string letter = Outname[0].ToString().ToUpper();
			if (letter[0] < 'A' || letter[0] > 'Z') {
				return;
			}
			DriveInfo info = new DriveInfo(letter);
			// A drive that exists but is not ready, such as an empty card slot, shows "N/A".
			if (info.IsReady == false) {
				DriveLeftText = "N/A";
			} else {
				// Uses decimal gigabytes: 123,456,789,012 free bytes becomes "123.5GB Free" on the
				// second line.
				double left = info.AvailableFreeSpace / 1000000000.0;
				DriveLeftText = letter + ": (" + info.VolumeLabel + ")\r\n" + left.ToString("F1") + "GB Free";
			}
		}
		// 元ファイル名からコピー名を作成する
		public string Convert(string i_originalName, DateTime i_datetime, string i_maker, string i_camera, string i_location, int i_adjustSeconds, string i_event,
			string i_location0, string i_location1, string i_location2) {
			// Uses Outname as the macro and always appends the source extension.
			return Convert(Outname, i_originalName, i_datetime, i_maker, i_camera, i_location, i_adjustSeconds, i_event, i_location0, i_location1, i_location2, true);
		}
		/// <summary>
		/// Indexed by the DayOfWeek value, which starts at Sunday = 0.
		/// </summary>
		[NonSerialized] static string[] weekJpn = { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };
		public string Convert(string i_macro, string i_originalName, DateTime i_datetime, string i_maker, string i_camera, string i_location, int i_adjustSeconds, string i_event,
			string i_location0, string i_location1, string i_location2, bool i_requresExtension) {
			// A negative adjustment moves the time back.
			i_datetime += TimeSpan.FromSeconds(i_adjustSeconds);
			// 元ファイル名と拡張子を分ける
			int p = i_originalName.LastIndexOf(".");
			string origBase, ext;
			if (p != -1) {
				origBase = i_originalName.Substring(0, p);
				ext = i_originalName.Substring(p + 1);
			} else {
				origBase = i_originalName;
				ext = "";
			}
			// 変換する
			StringBuilder sb = new StringBuilder(i_macro);
			// Tokens are case-sensitive, and each is replaced everywhere in the buffer in this
			// order.
			sb.Replace("%Y", i_datetime.Year.ToString("D4"));
			sb.Replace("%y", (i_datetime.Year % 100).ToString("D2"));
			sb.Replace("%m", i_datetime.Month.ToString("D2"));
			sb.Replace("%d", i_datetime.Day.ToString("D2"));
			sb.Replace("%H", i_datetime.Hour.ToString("D2"));
			sb.Replace("%M", i_datetime.Minute.ToString("D2"));
			sb.Replace("%S", i_datetime.Second.ToString("D2"));
			sb.Replace("%w", weekJpn[(int)i_datetime.DayOfWeek]);
			sb.Replace("%W", i_datetime.DayOfWeek.ToString());
			sb.Replace("%k", i_maker);
			sb.Replace("%l", i_camera);
			sb.Replace("%o", origBase);
			sb.Replace("%e", ext);
			// %L0 to %L2 are replaced before %L. Otherwise "%L0" would become the location
			// followed by "0".
			sb.Replace("%L0", i_location0);
			sb.Replace("%L1", i_location1);
			sb.Replace("%L2", i_location2);
			sb.Replace("%L", i_location);
			sb.Replace("%V", i_event);
			// Backslash, slash and colon are left untouched, so a macro can still hold a path such
			// as D:\Photos\%Y.
			sb.Replace("*", "_");
			sb.Replace("?", "_");
			sb.Replace("|", "_");
			sb.Replace("\"", "_");
			sb.Replace("<", "_");
			sb.Replace(">", "_");
			// Each Replace runs in a single pass, so the longest run goes first. Six underscores
			// become "__" after the five-replace, then "_" after the two-replace.
			sb.Replace("_____", "_");
			sb.Replace("____", "_");
			sb.Replace("___", "_");
			sb.Replace("__", "_");
			if (i_requresExtension) {
				// With no dot in the original name, ext is empty and a lone "." is appended.
				sb.Append("." + ext);
			}
			// Drops an underscore left before the dot, e.g. "IMG_1234_.JPG" becomes
			// "IMG_1234.JPG".
			sb.Replace("_.", ".");
			return sb.ToString().Trim();
		}
		// 名前
		public string Name {
			get { return m_name; }
			set {
				m_name = value;
				OnPropertyChanged("Name");
				// Shared setter pattern: store, notify, then mark the parent dirty.
				ParentViewModel.IsDirty = true;
			}
		}

		// 書き出し名
		public string Outname {
			get { return m_outname; }
			set {
				m_outname = value;
				OnPropertyChanged("Outname");
				DateTime now = DateTime.Now;
				// Renders fixed sample metadata at the current time, so the user sees what the new
				// macro produces.
				string showString = Convert("IMG_1234.JPG", DateTime.Now, "Sony", "Cyber-shot", "神奈川県箱根町強羅", 0, "箱根旅行", "神奈川県", "箱根町", "強羅")
					+ "\n(" + now.ToString() + "Taken)";
				// The sample goes to the window view model reached through GlobalVars, not through
				// ParentViewModel.
				GlobalVars.Instance.TheWindowViewModel.MacroSample = showString;
				ParentViewModel.IsDirty = true;
			}
		}

		// コピーの有効無効
		public bool IsCopyEnable {
			get { return m_isCopyEnable; }
			set {
				m_isCopyEnable = value;
				OnPropertyChanged("IsCopyEnable");
				ParentViewModel.IsDirty = true;
			}
		}

		// Resizerの使用有効無効
		public bool ResizerActive {
			get { return m_resizerActive; }
			set {
				m_resizerActive = value;
				OnPropertyChanged("ResizerActive");
				ParentViewModel.IsDirty = true;
			}
		}

		// リサイズの Width
		public int ResizeWidth {
			get { return m_resizeWidth; }
			set {
				m_resizeWidth = value;
				OnPropertyChanged("ResizeWidth");
				ParentViewModel.IsDirty = true;
			}
		}

		// リサイズの Height
		public int ResizeHeight {
			get { return m_resizeHeight; }
			set {
				m_resizeHeight = value;
				OnPropertyChanged("ResizeHeight");
				ParentViewModel.IsDirty = true;
			}
		}

		// テキスト焼き込みマクロ
		public string BurnTextMacro {
			get { return m_burnTextMacro; }
			set {
				m_burnTextMacro = value;
				OnPropertyChanged("BurnTextMacro");
				ParentViewModel.IsDirty = true;
			}
		}

		// テキスト焼き込みフォントサイズ
		public int BurnTextFontSize {
			get { return m_burnTextFontSize; }
			set {
				m_burnTextFontSize = value;
				OnPropertyChanged("BurnTextFontSize");
				ParentViewModel.IsDirty = true;
			}
		}

		// テキスト焼き込みマージンサイズ
		public int BurnTextMarginSize {
			get { return m_burnTextMarginSize; }
			set {
				m_burnTextMarginSize = value;
				OnPropertyChanged("BurnTextMarginSize");
				ParentViewModel.IsDirty = true;
			}
		}

		// ポストプロセス設定
		public string PostProcessMacro {
			get { return m_postProcessMacro; }
			set {
				m_postProcessMacro = value;
				OnPropertyChanged("PostProcessMacro");
				ParentViewModel.IsDirty = true;
			}
		}
		public string PostProcessFile {
			get { return m_postProcessFile; }
			set {
				m_postProcessFile = value;
				OnPropertyChanged("PostProcessFile");
				ParentViewModel.IsDirty = true;
			}
		}
		public bool PostProcessActive {
			get { return m_postProcessActive; }
			set {
				m_postProcessActive = value;
				OnPropertyChanged("PostProcessActive");
				ParentViewModel.IsDirty = true;
			}
		}

		// コンマで分けた拡張子文字列
		public string ExtensionsText {
			get { return m_extensionsText; }
			set {
				m_extensionsText = value;
				// The list is rebuilt before the notifications, so ContainsJPEG bindings read the
				// new extensions.
				UpdateExtensions_();
				OnPropertyChanged("ExtensionsText");
				OnPropertyChanged("ContainsJPEG");
				ParentViewModel.IsDirty = true;
			}
		}
		/// <summary>
		/// Null text gives an empty list. Otherwise the text is uppercased and split by
		/// GlobalVars.StringSplitter.
		/// </summary>
		private void UpdateExtensions_() {
			if (m_extensionsText == null) {
				m_extensions = new List<string>();
			} else {
				string[] e = GlobalVars.Instance.StringSplitter(m_extensionsText.ToUpper());
				m_extensions = new List<string>(e);
			}
		}

		// ターゲットファイル拡張子
		// 場当たり実装の間、 extensionsText と相互で連携する
		public List<string> Extensions {
			get {
				// m_extensions is null until ExtensionsText has been set at least once.
				if (m_extensions == null) {
					UpdateExtensions_();
				}
				return m_extensions;
			}
			set {
				if (value == null) {
					// Null clears the text. Otherwise the items are uppercased and joined with
					// trailing spaces, e.g. ["jpg","cr2"] becomes "JPG CR2 ".
					ExtensionsText = "";
					UpdateExtensions_();
				} else {
					string es = "";
					foreach ( string e in value ) {
						es = es + e.ToUpper() + " ";
					}
					ExtensionsText = es;
					UpdateExtensions_();
				}
			}
		}

		// 変換ドライブの空き容量表示
		public string DriveLeftText {
			get { return m_driveLeftText; }
			set {
				m_driveLeftText = value;
				OnPropertyChanged("DriveLeftText");
			}
		}

		// 選択中
		[NonSerialized] private bool m_isSelected;
		public bool IsSelected {
			get { return m_isSelected; }
			set {
				m_isSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}

		// 削除ボタン
		public ICommand DeleteCopierCommand {
			get {
				// Created once and reused for every binding.
				if (m_DeleteCopierCommand == null) {
					m_DeleteCopierCommand = new DelegateCommand {
						CanExecuteHandler = CanExecute_DeleteCopierCommand,
						ExecuteHandler = Execute_DeleteCopierCommand
					};
				}
				return m_DeleteCopierCommand;
			}
		}
		/// <summary>
		/// Deletion is always available; the confirmation dialog decides.
		/// </summary>
		private bool CanExecute_DeleteCopierCommand(object parameter) {
			return true;
		}
		private void Execute_DeleteCopierCommand(object parameter) {
			nyMessageBoxView dlg = new nyMessageBoxView(new nyMessageBoxViewModel {
				Mode = "Warn", ButtonSet = "YesNo", MessageText = "Transfer rule '" + Name + "' delete?", TitleText = "Confirmation"
			});
			// Owner is set before ShowDialog so the modal dialog belongs to the main window.
			dlg.Owner = ParentViewModel.TheMainWindow;

			dlg.ShowDialog();

			// Any result other than "Yes" keeps the rule.
			if (dlg.Result == "Yes") {
				ParentViewModel.RemoveCopier(this);
			}
		}

		// 複製ボタン
		public ICommand DuplicateCopierCommand {
			get {
				if (m_DuplicateCopierCommand == null) {
					m_DuplicateCopierCommand = new DelegateCommand {
						CanExecuteHandler = CanExecute_DuplicateCopierCommand,
						ExecuteHandler = Execute_DuplicateCopierCommand
					};
				}
				return m_DuplicateCopierCommand;
			}
		}
		private bool CanExecute_DuplicateCopierCommand(object parameter) {
			return true;
		}
		private void Execute_DuplicateCopierCommand(object parameter) {
			// The parent decides how the copy is made and where it goes.
			ParentViewModel.DuplicateCopier(this);
		}

		// EXIFが適用されるか（JPEGのみ）
		public Visibility ContainsJPEG {
			get {
				// The list is uppercased, so "jpg" matches but "JPEG" does not.
				if (Extensions.Contains("JPG")) {
					return Visibility.Visible;
				}
				return Visibility.Collapsed;
			}
		}

		#region INotifyPropertyChanged
		// このビューモデルのプロパティが変更された、という通知を流すのに使います
		[field: NonSerialized] public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string i_PropertyName) {
			// Copies the handler to a local, so an unsubscribe between the null check and the call
			// cannot cause a null call.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) {
				handler(this, new PropertyChangedEventArgs(i_PropertyName));
			}
		}
		#endregion // INotifyPropertyChanged

	}

}
