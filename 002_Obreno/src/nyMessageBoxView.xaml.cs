using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obreno
{
    /// <summary>
    /// A message box over nyMessageBoxViewModel. ButtonSet "YesNo" gives Yes and No buttons,
    /// "OKCancel" OK and Cancel, anything else OK. Mode "Warn" shows "!", "Stop" "×", anything
    /// else "i".
    /// </summary>
    public partial class nyMessageBoxView : Window
    {
        public nyMessageBoxView(nyMessageBoxViewModel model)
        {
            InitializeComponent();
            DataContext = model;

            if (model.Mode == "Warn")
            {
                ModeText.Text = "!";
                ModeText.Foreground = Brushes.DarkOrange;
            }
            else if (model.Mode == "Stop")
            {
                ModeText.Text = "×";
                ModeText.Foreground = Brushes.Red;
            }
            else
            {
                ModeText.Text = "i";
                ModeText.Foreground = Brushes.RoyalBlue;
            }

            string[] names = model.ButtonSet == "YesNo" ? new[] { "Yes", "No" }
                : model.ButtonSet == "OKCancel" ? new[] { "OK", "Cancel" } : new[] { "OK" };
            foreach (string name in names)
            {
                var button = new Button { Content = name, MinWidth = 80, Margin = new Thickness(6, 0, 0, 0) };
                button.Click += Button_Click_;
                ButtonPanel.Children.Add(button);
            }
        }

        /// <summary>
        /// The name of the button pressed, or null when the box was closed otherwise.
        /// </summary>
        public string Result { get; private set; }

        private void Button_Click_(object sender, RoutedEventArgs e)
        {
            Result = (string)((Button)sender).Content;
            Close();
        }
    }
}
