using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace Obreno
{
    /// <summary>
    /// Lists the new pictures of a card or device; Start, blinking while the list waits, runs
    /// StartAction once. Its size and place are kept in WindowSettings.
    /// </summary>
    public partial class ConfirmWindow : Window
    {
        private readonly WindowSettings m_settings;

        public ConfirmWindow(List<PictureItemViewModel> i_items, WindowSettings i_settings)
        {
            InitializeComponent();
            m_settings = i_settings;
            if (m_settings.Confirm_Width > 0 && m_settings.Confirm_Height > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = m_settings.Confirm_Left;
                Top = m_settings.Confirm_Top;
                Width = m_settings.Confirm_Width;
                Height = m_settings.Confirm_Height;
            }
            PictureList.ItemsSource = i_items;
            // Set once the button's template is there: the list waits for Start.
            Loaded += (sender, e) => StartButton.IsBlinking = true;
        }

        public Func<Task> StartAction { get; set; }

        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            StartButton.IsBlinking = false;
            StartButton.IsEnabled = false;
            await StartAction();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            m_settings.Confirm_Left = bounds.Left;
            m_settings.Confirm_Top = bounds.Top;
            m_settings.Confirm_Width = bounds.Width;
            m_settings.Confirm_Height = bounds.Height;
            GlobalVars.Instance.TheWindowViewModel.IsDirty = true;
        }
    }
}
