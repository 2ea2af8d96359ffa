/*
 * Shows an about window with this program's assembly name and version, plus the drawer
 * controller's firmware version when the caller passes one.
 */
using System.Reflection;
using System.Windows;

namespace StyleViewKeypad
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        // The firmware version is shown only when one is given
        public AboutBox(int? firmwareVersion)
        {
            this.InitializeComponent();

            AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();

            this.Title = "About " + assembly.Name;
            this.product_name.Text = assembly.Name;
            this.product_version.Text = "Version " + assembly.Version;

            if (firmwareVersion.HasValue)
            {
                this.firmware_version.Text = "Drawer controller firmware version " + firmwareVersion.Value;
            }
            else
            {
                // Collapsed, unlike Hidden, also gives up the text's layout space, so no blank
                // line is left.
                this.firmware_version.Visibility = Visibility.Collapsed;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
