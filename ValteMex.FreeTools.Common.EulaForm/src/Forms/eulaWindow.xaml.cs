/*
 * Code-behind for the EULA window. It builds the logo bitmap from a supplied stream, accepts only
 * when the agreement box is ticked, and closes with a false result on cancel. Links open outside
 * the window, and dragging anywhere moves it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace ValteMex.FreeTools.Common.EulaForm.Forms
{
    /// <summary>
    /// Interaction logic for eulaWindow.xaml
    /// </summary>
    public partial class EulaWindow
    {
        internal EulaWindow(Func<Stream> logoImage110x110StreamSource = null)
        {
            using (var logoSource = logoImage110x110StreamSource())
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.StreamSource = logoSource;
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                // Freezing makes the bitmap immutable and usable from other threads.
                img.Freeze();
                Logo = img;
            }
            // Logo is assigned before InitializeComponent, so it already holds the image when the
            // XAML loads.
            InitializeComponent();
        }

        public BitmapImage Logo { get; }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;

            Close();
        }

        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is bool?, so an indeterminate (null) box counts as unticked and shows the
            // warning.
            if (CheckAgree.IsChecked != true)
            {
                BorderWarning.Visibility = Visibility.Visible;
            }
            else
            {
                // Setting DialogResult on a modal window closes it, and ShowDialog then returns
                // true.
                DialogResult = true;
            }
        }

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation handled so the window itself does not try to navigate.
            e.Handled = true;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OnMouseLeftButtonDown(e);
            // Lets the user drag the window by pressing anywhere on it.
            DragMove();
        }
    }
}
