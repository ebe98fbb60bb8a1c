/*
 * Runs the stamper as a one-shot command. Once the window has loaded, it reads seven arguments,
 * checks that the input file exists, and hands them to a new ImageWDate that writes the stamped
 * JPEG. The window is then closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace nstamper
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DoCommand();
            this.Close();
        }
            
        private void DoCommand()
        {
            var args = Environment.GetCommandLineArgs();
            // Element 0 is the program path, so eight elements means exactly seven user arguments.
            // Any other count shows the usage line.
            if (args.Length != 8) {
                MessageBox.Show("nstamper.exe infile outfile width height text fontsize fontmargin");
                this.Close();
                return;
            }
            var infile = args[1]; 
            var outfile = args[2];
            var width = int.Parse(args[3]);
            var height = int.Parse(args[4]);
            var text = args[5];
            var fontSize = int.Parse(args[6]);
            var fontMargin = int.Parse(args[7]);
            if (!System.IO.File.Exists(infile))
            {
                // The window is made visible before the message reports the missing input file.
                this.Visibility = Visibility.Visible;
                MessageBox.Show(infile + " がみつかりません");
                this.Close();
                return;
            }
            var ctrl = new nstamper.ImageWDate();
            ctrl.AddText(infile, outfile, width, height, text, fontSize, fontMargin);

        }

    }
}
