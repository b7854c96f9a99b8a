/*
 * Plays one video in an embedded WebView2 window. The constructor keeps the video's Id and shows
 * its title. Loading initializes the web view before pointing it at the embed address. Closing
 * blanks the page and disposes the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ReachQ.Models;

namespace ReachQ
{
    public partial class PlayerWindow : Window
    {
        private readonly string _videoId;

        public PlayerWindow(VideoMetric video)
        {
            InitializeComponent();
            _videoId = video.Id;
            PlayerTitleText.Text = video.Title;
            Loaded += PlayerWindow_Loaded;
            Closed += PlayerWindow_Closed;
        }

        private async void PlayerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Source is set only after the core exists; any initialization failure goes to the
                // catch, which reports it and closes the window.
                await PlayerView.EnsureCoreWebView2Async();
                // Escaping keeps characters such as '/' or '?' inside the path segment.
                PlayerView.Source = new Uri("https://www.youtube.com/embed/" + Uri.EscapeDataString(_videoId) + "?autoplay=1&rel=0");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Der integrierte Player konnte nicht gestartet werden.\n\n" + ex.Message + "\n\nBitte prüfen, ob die Microsoft Edge WebView2 Runtime installiert ist.", "ReachQ – Videoplayer", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private void PlayerWindow_Closed(object sender, EventArgs e)
        {
            // CoreWebView2 stays null if initialization never finished, so navigation is skipped
            // then.
            if (PlayerView.CoreWebView2 != null) PlayerView.CoreWebView2.Navigate("about:blank");
            PlayerView.Dispose();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
