using System;

using Avalonia.Controls;
using Avalonia.Interactivity;

using Welnovo.Connectivity;

namespace Welnovo.Commander.Views
{
    public enum RemoteProtocol { Sftp, Ftp, Ftps, S3 }

    /// <summary>
    /// What ConnectDialog returns. For S3 the options carry the service URL as Host and the access
    /// key and secret as Username and Password, as S3Session reads them.
    /// </summary>
    public sealed record ConnectResult(RemoteProtocol Protocol, SshConnectionOptions Options, string Bucket, string Region);

    public partial class ConnectDialog : Window
    {
        // In the order of the protocol list.
        private static readonly int[] DefaultPorts = { 22, 21, 21, 443 };

        public ConnectDialog()
        {
            InitializeComponent();
            Opened += (_, _) => HostBox.Focus();
        }

        private RemoteProtocol Protocol => (RemoteProtocol)ProtocolBox.SelectedIndex;

        private void OnProtocolChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Raised once while the markup loads, before the other fields exist.
            if (PortBox is null) return;
            var s3 = Protocol == RemoteProtocol.S3;
            PortBox.Text = DefaultPorts[(int)Protocol].ToString();
            KeyPanel.IsVisible = Protocol == RemoteProtocol.Sftp;
            S3Panel.IsVisible = s3;
            HostLabel.Text = s3 ? "Service URL:" : "Host:";
            UserLabel.Text = s3 ? "Access key:" : "User:";
            PasswordLabel.Text = s3 ? "Secret key:" : "Password:";
        }

        private void OnOk(object? sender, RoutedEventArgs e)
        {
            var host = HostBox.Text?.Trim() ?? string.Empty;
            // An empty host keeps the dialog open.
            if (host.Length == 0) { HostBox.Focus(); return; }
            var key = KeyBox.Text?.Trim();
            Close(new ConnectResult(Protocol, new SshConnectionOptions
            {
                Host = host,
                Port = int.TryParse(PortBox.Text, out var port) ? port : DefaultPorts[(int)Protocol],
                Username = UserBox.Text?.Trim() ?? string.Empty,
                Password = string.IsNullOrEmpty(PasswordBox.Text) ? null : PasswordBox.Text,
                PrivateKeyPath = Protocol == RemoteProtocol.Sftp && !string.IsNullOrEmpty(key) ? key : null,
            }, BucketBox.Text?.Trim() ?? string.Empty, RegionBox.Text?.Trim() ?? string.Empty));
        }

        /// <summary>
        /// A null result means cancelled.
        /// </summary>
        private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
    }
}
