/*
 * Draws a picture with a text caption over it at a requested pixel size, and saves the result as a
 * JPEG that keeps the source's date taken, title, comment, camera maker, model and GPS position.
 * AddText does the whole job: it picks the file to read, loads it into Image1, copies the caption
 * into nine text blocks through SetText_, lays out the control by hand, and copies the metadata
 * read by GPSMark.FromImage. It then renders and encodes the image. The control only needs to be
 * constructed, not shown.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace nstamper
{
    /// <summary>
    /// Interaction logic for ImageWDate.xaml
    /// </summary>
    public partial class ImageWDate : UserControl
    {
        private double m_fontSize;
        private double m_fontMargin;
        private double m_width;
        private double m_height;
        /// <summary>
        /// Path of the copy made when input and output name the same file. Only the finalizer
        /// deletes it, so the copy stays on disk until this control is garbage-collected.
        /// </summary>
        private string m_tempFile;

        public ImageWDate()
        {
            InitializeComponent();
        }

        ~ImageWDate()
        {
            if (m_tempFile != null)
            {
                System.IO.File.Delete(m_tempFile);
            }
        }

        public void AddText(string i_fileName, string o_fileName, int i_width, int i_height, string i_text, int i_fontSize, int i_fontMargin)
        {
            string readFile;
            // When the names match, ignoring case under the current culture, the source is copied
            // to a temporary file. All later reads, of both pixels and metadata, use that copy
            // while the output overwrites the original path.
            if (i_fileName.Equals(o_fileName, StringComparison.CurrentCultureIgnoreCase))
            {
                var tempFile = System.IO.Path.GetTempFileName();
                System.IO.File.Copy(i_fileName, tempFile, true);
                readFile = tempFile;
                m_tempFile = tempFile;
            }
            else
            {
                readFile = i_fileName;
            }

            var text = i_text;
            m_fontSize = i_fontSize;

            try
            {
                // 画像ファイルを読み込んで
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                // GetFullPath makes a relative command-line path absolute, because this Uri
                // constructor does not accept relative strings.
                img.UriSource = new System.Uri(System.IO.Path.GetFullPath(readFile));
                img.EndInit();
                img.Freeze();
                // ビットマップイメージとして Image のソースに設定する
                Image1.Source = img;
            }
            catch (System.Exception ex) when (ex is System.ArgumentException || ex is System.NotSupportedException || ex is System.FormatException)
            {
                // A picture that fails to load or decode is replaced by the error text on an empty
                // background, at a fixed font size of 12.
                text = "LOAD ERROR " + i_fileName + " " + o_fileName + " " + i_text;
                m_fontSize = 12;
            }

            m_fontMargin = i_fontMargin;
            SetText_(text);
            m_width = i_width;
            m_height = i_height;

            // The control is never placed in a window, so it would have no size without this
            // manual Measure and Arrange. Both calls use the requested width and height, so the
            // render below has something to draw.
            this.Measure(new System.Windows.Size(m_width, m_height));
            this.Arrange(new System.Windows.Rect(new System.Windows.Size(m_width, m_height)));

            // GPS quary
            nstamper.GPSMark gps =  GPSMark.FromImage(readFile);

            // output jpeg
            System.Windows.Media.Imaging.BitmapMetadata bmdOut = 
                new BitmapMetadata("jpg");
            // FromImage may return null, and then the JPEG is written with empty metadata.
            // Otherwise each property is copied only when it is present.
            if (gps!=null)
            {
                if (gps.TakenDateString != null)
                {
                    bmdOut.DateTaken = gps.TakenDateString;
                } 
                if (gps.Title != null)
                {
                    bmdOut.Title = gps.Title;
                }
                if (gps.Comment != null)
                {
                    bmdOut.Comment = gps.Comment;
                }
                if (gps.Maker != null)
                {
                    bmdOut.CameraManufacturer = gps.Maker;
                }
                if (gps.Camera != null)
                {
                    bmdOut.CameraModel = gps.Camera;
                }
                if (gps.IsGPSEnable)
                {
                    // The query paths address EXIF GPS tags by number: 2 is latitude, 1 its N/S
                    // reference, 4 longitude, 3 its E/W reference.
                    bmdOut.SetQuery("/app1/ifd/gps/subifd:{ulong=2}", gps.GpsLatitude);
                    bmdOut.SetQuery("/app1/ifd/gps/subifd:{short=1}", gps.GpsLatitudeDirection);
                    bmdOut.SetQuery("/app1/ifd/gps/subifd:{ulong=4}", gps.GpsLongitude);
                    bmdOut.SetQuery("/app1/ifd/gps/subifd:{short=3}", gps.GpsLongitudeDirection);
                }

            }

            // At 96 DPI one layout unit is one pixel, so the output is exactly i_width by i_height
            // pixels.
            System.Windows.Media.Imaging.RenderTargetBitmap targetBitmap = 
                new RenderTargetBitmap((int)m_width, (int)m_height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            targetBitmap.Render(this);

            var frame = System.Windows.Media.Imaging.BitmapFrame.Create(targetBitmap,null,bmdOut,null);
            // FileMode.Create replaces an existing file, which is why the same-name case reads
            // from the temporary copy.
            var fileStream = new System.IO.FileStream(o_fileName,System.IO.FileMode.Create);
            var enc = new JpegBitmapEncoder();
            enc.FlipHorizontal = false;
            enc.FlipVertical = false;
            enc.QualityLevel = 100;
            enc.Rotation = Rotation.Rotate0;
            enc.Frames.Add(frame);
            enc.Save(fileStream);
            fileStream.Close();
            fileStream.Dispose();
        }

        /// <summary>
        /// Gives all nine text blocks the same text, font size and uniform margin. m_fontSize and
        /// m_fontMargin must already be set when this is called.
        /// </summary>
        private void SetText_(string i_text)
        {
            TextBlock0.Text = i_text;
            TextBlock0.FontSize = m_fontSize;
            TextBlock0.Margin = new Thickness(m_fontMargin);

            TextBlock1.Text = i_text;
            TextBlock1.FontSize = m_fontSize;
            TextBlock1.Margin = new Thickness(m_fontMargin);

            TextBlock2.Text = i_text;
            TextBlock2.FontSize = m_fontSize;
            TextBlock2.Margin = new Thickness(m_fontMargin);

            TextBlock3.Text = i_text;
            TextBlock3.FontSize = m_fontSize;
            TextBlock3.Margin = new Thickness(m_fontMargin);

            TextBlock4.Text = i_text;
            TextBlock4.FontSize = m_fontSize;
            TextBlock4.Margin = new Thickness(m_fontMargin);

            TextBlock5.Text = i_text;
            TextBlock5.FontSize = m_fontSize;
            TextBlock5.Margin = new Thickness(m_fontMargin);

            TextBlock6.Text = i_text;
            TextBlock6.FontSize = m_fontSize;
            TextBlock6.Margin = new Thickness(m_fontMargin);

            TextBlock7.Text = i_text;
            TextBlock7.FontSize = m_fontSize;
            TextBlock7.Margin = new Thickness(m_fontMargin);

            TextBlock8.Text = i_text;
            TextBlock8.FontSize = m_fontSize;
            TextBlock8.Margin = new Thickness(m_fontMargin);
        }


    }
}
