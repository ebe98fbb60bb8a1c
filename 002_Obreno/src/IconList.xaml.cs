/*
 * Shows one 32-pixel icon for each extension listed in Extensions. Every change to that dependency
 * property calls OnExtensionsChanged, which rebuilds the panel from scratch. For each extension it
 * makes an empty placeholder file in the temp directory and asks the system for the icon
 * associated with that file.
 */
namespace Obreno
{
	using System;
	using System.IO;
	using System.Drawing;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Interop;
	using System.Windows.Media.Imaging;

	/// <summary>
	/// IconList.xaml の相互作用ロジック
	/// </summary>
	public partial class IconList : UserControl
	{
		public IconList()
		{
			InitializeComponent();
		}

		public string Extensions
		{
			get { return (string)GetValue(ExtensionsProperty); }
			set { SetValue(ExtensionsProperty, value); }
		}

		// Using a DependencyProperty as the backing store for Extensions.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ExtensionsProperty =
			DependencyProperty.Register("Extensions",
				typeof(string), typeof(IconList),
				new UIPropertyMetadata("", new PropertyChangedCallback(OnExtensionsChanged)));

		public static void OnExtensionsChanged(
			DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			IconList panel = d as IconList;
			if (d == null) return;

			panel.Update_();
		}

		void Update_()
		{
			this.panel.Children.Clear();

			// Extensions are separated by single spaces, so "jpg  png" yields "jpg", "" and "png";
			// the empty entry from the double space is skipped below.
			string[] xs = this.Extensions.Split(new char[] { ' ' });
			foreach (var x in xs)
			{
				if (x.Length == 0) continue;
				string path = "";
				try
				{
					// The placeholder file is created only once and then reused, because the
					// associated icon is looked up from an existing file; any I/O failure skips
					// that extension.
					path = Path.Combine(GlobalVars.Instance.TempDir, "_dummy_." + x);
					if (File.Exists(path) == false)
					{
						File.Create(path).Close();
					}
				}
				catch
				{
					continue;
				}
				Icon ix = Icon.ExtractAssociatedIcon(path);
				System.Windows.Controls.Image i = new System.Windows.Controls.Image();
				i.Source = Imaging.CreateBitmapSourceFromHIcon(
					ix.Handle,
					Int32Rect.Empty,
					BitmapSizeOptions.FromWidthAndHeight(32, 32));
				// The icon is disposed once the bitmap source has been built from its handle.
				ix.Dispose();
				i.Width = 32;
				i.Height = 32;
				i.ToolTip = x;
				i.Margin = new Thickness(0, 0, 4, 0);
				this.panel.Children.Add(i);
			}
		}
	}
}
