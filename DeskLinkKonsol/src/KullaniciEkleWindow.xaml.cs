using System.Windows;

namespace DeskLink.Konsol;

public partial class KullaniciEkleWindow : Window
{
    public string Kodu   => KoduBox.Text.Trim();
    public string AdSoyad=> AdBox.Text.Trim();
    public string Sifre  => SifreBox.Password;

    public KullaniciEkleWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => KoduBox.Focus();
    }

    private void Kaydet_Click(object sender, RoutedEventArgs e)
    {
        // Code and name are measured after trimming, but the password is taken as typed. On
        // failure the dialog stays open.
        if (Kodu.Length < 2 || AdSoyad.Length < 2 || Sifre.Length < 4)
        {
            MessageBox.Show("Kod (≥2), ad soyad ve şifre (≥4) girin.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Iptal_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
