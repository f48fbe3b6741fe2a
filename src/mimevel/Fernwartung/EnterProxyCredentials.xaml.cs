using System.Net;
using System.Windows;

namespace mimevel.Fernwartung
{
    /// <summary>
    /// Asks for the user name and password of the proxy server
    /// </summary>
    public partial class EnterProxyCredentials : Window
    {
        public EnterProxyCredentials()
        {
            InitializeComponent();
            txtBenutzername.Focus();
        }

        /// <summary>
        /// the credentials entered, for ClientWebSocketEx.SetProxyCredentials
        /// </summary>
        public NetworkCredential Credentials => new NetworkCredential(txtBenutzername.Text, pwdPasswort.Password);

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
