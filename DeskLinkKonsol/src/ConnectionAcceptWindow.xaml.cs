using System.Windows;

namespace DeskLink.Konsol;

/// <summary>Ekip arkadaşının bu konsola bağlanma isteği için onay penceresi.</summary>
public partial class ConnectionAcceptWindow : Window
{
    public bool Accepted { get; private set; }

    public ConnectionAcceptWindow(string mesaj)
    {
        InitializeComponent();
        MesajText.Text = mesaj;
    }

    private void Kabul_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        DialogResult = true;
        Close();
    }

    private void Reddet_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
