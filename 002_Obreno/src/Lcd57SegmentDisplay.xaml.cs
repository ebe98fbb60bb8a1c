/*
 * Provides WPF binding converters and the LCD clock user control. LCD57Converter turns a
 * one-character string into the relative path of a digit, colon, minus or blank image.
 * StringListConverter and StringCollectionConverter join a string list or observable collection
 * into one space-separated text for display. Both split edited text back into a new collection
 * through GlobalVars.Instance.StringSplitter. The control itself only loads its XAML.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Globalization;

using System.Timers;
using System.Xml.Serialization;



using System.Collections.ObjectModel;

namespace Obreno
{
    /// <summary>
    /// Maps one character per call to an image path; the comparisons are exact and case-sensitive.
    /// </summary>
    public class LCD57Converter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value passes the cast, matches no branch and gets the blank image; a value
            // that is not a string throws InvalidCastException here.
            string key = (string)value;
            if (key == "0")
            {
                return @"Resources/0.png";
            }
            else if (key == "1")
            {
                return @"Resources/1.png";
            }
            else if (key == "2")
            {
                return "Resources/2.png";
            }
            else if (key == "3")
            {
                return "Resources/3.png";
            }
            else if (key == "4")
            {
                return @"Resources/4.png";
            }
            else if (key == "5")
            {
                return @"Resources/5.png";
            }
            else if (key == "6")
            {
                return @"Resources/6.png";
            }
            else if (key == "7")
            {
                return @"Resources/7.png";
            }
            else if (key == "8")
            {
                return @"Resources/8.png";
            }
            else if (key == "9")
            {
                return @"Resources/9.png";
            }
            else if (key == ":")
            {
                return @"Resources/colon.png";
            }
            else if (key == "-")
            {
                return @"Resources/minus.png";
            }
            else if (key == " ")
            {
                // Any other key, such as "A" or the two-character "10", falls through to the same
                // blank image as a space.
                return @"Resources/blank.png";
            }
            else
                return @"Resources/blank.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null; // Convert back not implemented for clock.
        }
    }


    /// <summary>
    /// IValueConverter to convert List<string> to / from string
    /// </summary>
    public         class StringListConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Writes each item followed by one space, so ["12","34"] becomes "12 34 " with a trailing
        /// space. A null value, a value of another type or an empty list gives "".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            List<string> stringList = value as List<string>;

            if (stringList == null)
                return "";

            string s = "";

            foreach (string str in stringList)
            {
                s = s + str + " ";
            }

            return s;
        }


        /// <summary>
        /// A null or non-string value gives an empty list rather than null. Other text becomes a
        /// new list holding the pieces returned by StringSplitter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = value as string;

            if (s == null)
            {
                return new List<string>();
            }


            string[] sa = GlobalVars.Instance.StringSplitter(s);

            return new List<string>(sa);
        }
    }



    /// <summary>
    /// IValueConverter to convert observableCollection to / from string
    /// </summary>
    public   class StringCollectionConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Mirrors StringListConverter for ObservableCollection&lt;string&gt;; a plain
        /// List&lt;string&gt; fails the cast here and shows as "".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ObservableCollection<string> stringCollection = value as ObservableCollection<string>;

            if (stringCollection == null)
                return "";

            string s = "";

            foreach (string str in stringCollection)
            {
                s = s + str + " ";
            }

            return s;
        }

        /// <summary>
        /// Builds a fresh collection on every call, so the bound source receives a new instance
        /// rather than changes to its existing one.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = value as string;

            if (s == null)
            {
                return new ObservableCollection<string>();
            }


            string[] sa = GlobalVars.Instance.StringSplitter(s);

            return new ObservableCollection<string>(sa);
        }
    }






}

namespace Obreno
{
    /// <summary>
    /// The LCD clock: its DataContext is an LCD57TimeViewModel.
    /// </summary>
    public partial class Lcd57SegmentDisplay : UserControl
    {
        public Lcd57SegmentDisplay()
        {
            // Loads the control's XAML; named elements stay null until this call has run.
            InitializeComponent();
        }
    }
}
