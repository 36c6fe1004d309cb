/*
 * A dialog that links the user's Telegram ID. It opens helper bots in the shell browser. On
 * activation it checks the ID, saves it through the API client and then asks the server for a test
 * notification. Success closes the dialog with true, and Cancel closes it with false.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using PhoenixUltra3.Windows.Services;

namespace PhoenixUltra3.Windows;

public partial class TelegramWindow : Window
{
    private readonly PhoenixApiClient _api;
    private readonly string _botUrl;
    public string TelegramId => TelegramIdBox.Text.Trim();

    public TelegramWindow(PhoenixApiClient api, TelegramSettings settings)
    {
        InitializeComponent();
        _api = api;
        // A blank or whitespace-only setting falls back to the built-in bot link.
        _botUrl = string.IsNullOrWhiteSpace(settings.BotUrl) ? "https://t.me/sample_notify_bot" : settings.BotUrl;
        TelegramIdBox.Text = settings.TelegramId ?? "";
    }

    private void OpenUserInfo_Click(object sender, RoutedEventArgs e) => Open("https://t.me/userinfobot");
    private void OpenPhoenixBot_Click(object sender, RoutedEventArgs e) => Open(_botUrl);

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var id = TelegramId;
        // The trimmed ID must be 5 to 20 ASCII digits. "12345" passes, while "1234" and "12a45"
        // fail.
        if (!Regex.IsMatch(id, "^[0-9]{5,20}$"))
        {
            MessageBox.Show("Ingresa un ID numérico válido de Telegram.", "Telegram", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button stays disabled while the requests run, to prevent repeat clicks. The finally
        // block restores it whether the calls succeed or fail.
        ActivateButton.IsEnabled = false;
        ActivateButton.Content = "ENVIANDO PRUEBA…";
        StatusText.Text = "Vinculando Telegram…";

        try
        {
            // The test runs only after the save succeeds. If the save throws, the test is skipped
            // and the error is shown.
            await _api.SaveTelegramAsync(true, id);
            await _api.TestTelegramAsync();
            StatusText.Text = "Notificación de prueba enviada correctamente.";
            MessageBox.Show("Telegram quedó activado. Revisa que hayas recibido el mensaje de prueba.", "Telegram activado", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(ex.Message, "No se pudo completar la prueba", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = "Activar y probar";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private static void Open(string url)
    {
        // Shell execution opens the link with the system's default handler. If that fails, the URL
        // is shown so the user can open it by hand.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { MessageBox.Show(url, "Abre este enlace", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
}
