namespace Obreno
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// One line of LogTextBlock: shows the first Len characters of OriginalText, moved down by Y.
    /// </summary>
    public class ScrollBlock : TextBlock
    {
        private string m_originalText;
        private int m_len;
        private double m_y;

        public ScrollBlock()
        {
            VerticalAlignment = VerticalAlignment.Top;
            // LogTextBlock fades a new line in.
            Opacity = 0;
        }

        public string OriginalText
        {
            get { return m_originalText; }
            set { m_originalText = value; Update_(); }
        }

        public int Len
        {
            get { return m_len; }
            set { m_len = value; Update_(); }
        }

        public double Y
        {
            get { return m_y; }
            set { m_y = value; Margin = new Thickness(0, m_y, 0, 0); }
        }

        private void Update_()
        {
            string text = m_originalText ?? "";
            Text = text.Substring(0, Math.Min(Math.Max(m_len, 0), text.Length));
        }
    }
}
