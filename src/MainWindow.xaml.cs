/*
 * Runs the main WPF window: a login form, then a dashboard with up to four window slot cards,
 * capture history, a Telegram alert toggle and a rolling activity log, all fed by PhoenixApiClient
 * calls. On load it first checks for a mandatory release and only then checks maintenance status.
 * A successful login builds a CaptureEngine for that session, loads configurations, captures and
 * Telegram state in parallel, and rebuilds the slot cards. Engine events are passed through
 * Dispatcher.Invoke before they touch cards, labels or the log. While the engine runs, minimising
 * or closing hides the window to a tray icon, and the window really closes only once _allowExit is
 * set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PhoenixUltra3.Windows.Engine;
using PhoenixUltra3.Windows.Services;
using Forms = System.Windows.Forms;

namespace PhoenixUltra3.Windows;

public partial class MainWindow : Window
{
    private readonly PhoenixApiClient _api = new();
    private readonly DashboardViewModel _dashboard = new();
    private readonly ObservableCollection<string> _activity = [];
    private readonly LocalCredentialStore _credentialStore = new();
    /// <summary>
    /// Latest server configuration per slot, refreshed by PopulateWindows and used to prefill the
    /// editor dialog.
    /// </summary>
    private readonly Dictionary<int, ConfigurationItem> _configurations = [];
    /// <summary>
    /// Last detail text seen per slot, so a repeated status event with the same phase and detail
    /// does not add another log line.
    /// </summary>
    private readonly Dictionary<int, string> _lastWindowDetails = [];
    private LoginResponse? _session;
    private CaptureEngine? _engine;
    /// <summary>
    /// Guards TelegramToggle_Click: false until the first dashboard load sets the toggle, and
    /// briefly cleared around programmatic IsChecked changes.
    /// </summary>
    private bool _telegramLoaded;
    private Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Set only by the blocking-update path and the tray "Salir" item; lets OnClosing close the
    /// window even while the engine is running.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Limits the tray balloon to the first hide for each window instance.
    /// </summary>
    private bool _trayNoticeShown;
    private bool _maintenanceActive;
    /// <summary>
    /// Default text, also used whenever the server sends a blank maintenance message.
    /// </summary>
    private string _maintenanceMessage = "Estamos en mantenimiento";

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _dashboard;
        ActivityList.ItemsSource = _activity;
        InitializeTray();
        StateChanged += MainWindow_StateChanged;
        // The maintenance check runs only when the version check returns true; on false the window
        // is already closing.
        Loaded += async (_, _) =>
        {
            if (await EnsureCurrentVersionAsync()) await RefreshMaintenanceAsync(true);
        };
        AddActivity("Sistema inicializado. Motor local en espera.");
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await LoginAsync();
    }

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await LoginAsync();
    }

    /// <summary>
    /// Any failure in login, engine creation or dashboard loading ends up as the inline login
    /// error, and the finally block always re-enables the button.
    /// </summary>
    private async Task LoginAsync()
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowLoginError("Completa tu correo y contraseña.");
            return;
        }

        SetLoginBusy(true);
        try
        {
            // The session must be set before CreateEngine and LoadDashboardAsync, because both
            // return early when _session is null.
            _session = await _api.LoginAsync(email, password, InstallationId());
            CreateEngine();
            PasswordBox.Clear();
            await LoadDashboardAsync();
            LoginView.Visibility = Visibility.Collapsed;
            DashboardView.Visibility = Visibility.Visible;
            await RefreshMaintenanceAsync(true);
        }
        catch (Exception ex)
        {
            ShowLoginError(CleanMessage(ex.Message));
        }
        finally
        {
            SetLoginBusy(false);
        }
    }

    /// <summary>
    /// The three requests run concurrently; Task.WhenAll throws if any of them fails, so the
    /// windows, captures and Telegram state are only applied when all three succeed. The later
    /// awaits just read results that are already complete.
    /// </summary>
    private async Task LoadDashboardAsync()
    {
        if (_session is null) return;
        AccountText.Text = _session.Email;
        LicenseText.Text = string.IsNullOrWhiteSpace(_session.SubscriptionExpiresAt)
            ? $"Plan de {_session.AllowedWindows} ventana(s)"
            : $"Plan de {_session.AllowedWindows} ventana(s) · vence {_session.SubscriptionExpiresAt}";

        var configurationsTask = _api.ConfigurationsAsync();
        var capturesTask = _api.CapturesAsync();
        var telegramTask = _api.TelegramAsync();
        await Task.WhenAll(configurationsTask, capturesTask, telegramTask);

        PopulateWindows(await configurationsTask, _session.AllowedWindows);
        _dashboard.Captures.Clear();
        var captures = await capturesTask;
        foreach (var capture in captures.Items)
            _dashboard.Captures.Add(capture);

        var telegram = await telegramTask;
        // Cleared around the IsChecked assignment so the toggle handler treats this as a load and
        // not a user choice.
        _telegramLoaded = false;
        TelegramToggle.IsChecked = telegram.Active;
        TelegramDetail.Text = telegram.Active ? "Activadas · ID " + MaskTelegramId(telegram.TelegramId) : "Desactivadas";
        _telegramLoaded = true;
        AddActivity("Cuenta sincronizada con Phoenix Ultra 3.");
    }

    /// <summary>
    /// Rebuilds all four cards from scratch, so phases and selection reset each time (only slot 1
    /// starts selected). ToDictionary throws if the envelope holds two items with the same slot.
    /// </summary>
    private void PopulateWindows(ConfigurationEnvelope envelope, int allowedWindows)
    {
        var remote = envelope.Items.ToDictionary(item => item.Slot);
        _configurations.Clear();
        foreach (var item in envelope.Items) _configurations[item.Slot] = item;
        _dashboard.Windows.Clear();
        // The larger of the session and envelope allowances, clamped to 1–4. Example: session 2,
        // envelope 0 gives 2, so slots 1–2 are enabled and slots 3–4 are marked "No incluida".
        var slots = Math.Clamp(Math.Max(allowedWindows, envelope.AllowedWindows), 1, 4);
        for (var slot = 1; slot <= 4; slot++)
        {
            var enabled = slot <= slots;
            var card = new WindowCardViewModel { Slot = slot, Enabled = enabled, Selected = enabled && slot == 1 };
            // A slot that has a stored configuration shows it even when disabled; only disabled
            // slots without one get the plan notice.
            if (remote.TryGetValue(slot, out var item))
            {
                ApplyConfiguration(card, item.Payload);
            }
            else if (!enabled)
            {
                card.Phase = "No incluida";
                card.ZonesPreview = "Disponible en otro plan";
            }

            // The rider email comes from the local credential store, keyed by account email and
            // slot, not from the server.
            var credentials = _session is null ? null : _credentialStore.Load(_session.Email, slot);
            if (credentials is not null) card.RiderEmail = credentials.Email;
            _dashboard.Windows.Add(card);
        }
    }

    /// <summary>
    /// Every field falls back to placeholder text when the key is missing or has the wrong JSON
    /// type. The city tries city_name first, then region.
    /// </summary>
    private static void ApplyConfiguration(WindowCardViewModel card, JsonElement payload)
    {
        card.Date = Text(payload, "fecha", "Selecciona una fecha");
        card.City = Text(payload, "city_name", Text(payload, "region", "Ciudad pendiente"));
        card.MinimumHours = Text(payload, "minHs", "4") + " h mínimo";
        var allHours = Bool(payload, "cualquier_hora");
        card.Schedule = allHours ? "Cualquier horario" : Text(payload, "inicio", "00:00") + " – " + Text(payload, "fin", "23:59");
        var zones = Strings(payload, "zonas");
        // Example: five zones a–e give "a · b · c · +2 más"; three or fewer are all joined.
        card.ZonesPreview = zones.Count == 0 ? "Detecta y selecciona zonas" : zones.Count <= 3 ? string.Join(" · ", zones) : $"{string.Join(" · ", zones.Take(3))} · +{zones.Count - 3} más";
    }

    private async void ConfigureWindow_Click(object sender, RoutedEventArgs e)
    {
        // The slot number comes from the Tag of the clicked button.
        var slot = Convert.ToInt32(((FrameworkElement)sender).Tag);
        if (_session is null) return;
        _configurations.TryGetValue(slot, out var configuration);
        // A slot with no stored configuration passes a null payload to the editor.
        var editor = new WindowEditor(slot, _session.Email, InstallationId(), _api, _credentialStore, configuration?.Payload) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            try
            {
                // After the dialog saves, the configurations are fetched again rather than patched
                // locally, which also resets phases and selection through PopulateWindows.
                var updated = await _api.ConfigurationsAsync();
                PopulateWindows(updated, _session.AllowedWindows);
                AddActivity($"Ventana {slot}: configuración guardada.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(CleanMessage(ex.Message), "No se pudo actualizar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // Checks maintenance first without a dialog, so the blocking message below is shown at
        // most once per click.
        await RefreshMaintenanceAsync(false);
        if (_maintenanceActive)
        {
            MessageBox.Show(_maintenanceMessage, "Phoenix Ultra 3 en mantenimiento", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var selected = _dashboard.Windows.Where(item => item.Enabled && item.Selected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Selecciona al menos una ventana.", "Phoenix Ultra 3", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_engine is null) return;
        try
        {
            // The buttons and headline change only if Start does not throw; otherwise the UI stays
            // in its stopped state.
            _engine.Start(selected.Select(item => item.Slot));
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            EngineHeadline.Text = "Preparando ventanas";
            EngineState.Text = "Preparando";
            EngineDot.Fill = Brushes.Goldenrod;
            AddActivity($"Búsqueda iniciada en {selected.Count} ventana(s).");
        }
        catch (Exception ex)
        {
            MessageBox.Show(CleanMessage(ex.Message), "No se pudo iniciar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (_engine is not null) await _engine.StopAsync("Búsqueda detenida");
        SetEngineStopped();
    }

    private async void TelegramToggle_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks until the dashboard has loaded the Telegram state.
        if (!_telegramLoaded) return;
        if (TelegramToggle.IsChecked == true)
        {
            try
            {
                // Turning on fetches the current settings and opens the dialog. The toggle stays
                // on if the dialog saved or alerts were already active, so cancelling does not
                // turn off an existing link.
                var current = await _api.TelegramAsync();
                var window = new TelegramWindow(_api, current) { Owner = this };
                var saved = window.ShowDialog() == true;
                _telegramLoaded = false;
                TelegramToggle.IsChecked = saved || current.Active;
                _telegramLoaded = true;
                // After a save the new ID from the dialog is masked; otherwise the ID already
                // stored on the server is shown.
                TelegramDetail.Text = TelegramToggle.IsChecked == true ? "Activadas · ID " + MaskTelegramId(saved ? window.TelegramId : current.TelegramId) : "Desactivadas";
                if (saved) AddActivity("Alertas de Telegram activadas y verificadas.");
            }
            catch (Exception ex)
            {
                _telegramLoaded = false;
                TelegramToggle.IsChecked = false;
                _telegramLoaded = true;
                MessageBox.Show(CleanMessage(ex.Message), "Telegram", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }
        try
        {
            // Turning off saves inactive with no ID; if that fails the toggle is set back on so it
            // still matches the server.
            await _api.SaveTelegramAsync(false, null);
            TelegramDetail.Text = "Desactivadas";
            AddActivity("Alertas de Telegram desactivadas.");
        }
        catch (Exception ex)
        {
            TelegramToggle.IsChecked = true;
            MessageBox.Show(CleanMessage(ex.Message), "Telegram", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ClearCaptures_Click(object sender, RoutedEventArgs e)
    {
        // Empty history needs no confirmation or request.
        if (_dashboard.Captures.Count == 0) return;
        var confirm = MessageBox.Show("¿Quieres borrar el historial de turnos capturados?", "Phoenix Ultra 3", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            await _api.ClearCapturesAsync();
            _dashboard.Captures.Clear();
            AddActivity("Historial de capturas vaciado.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(CleanMessage(ex.Message), "No se pudo vaciar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops the engine before dropping it, so a running search does not outlive the session.
        // The dashboard lists are left as they are until the next login rebuilds them.
        if (_engine is not null) await _engine.StopAsync("Sesión cerrada");
        _engine = null;
        _session = null;
        DashboardView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
        EmailBox.Focus();
    }

    private void CreateEngine()
    {
        if (_session is null) return;
        _engine = new CaptureEngine(_api, _credentialStore, _session.Email, InstallationId());
        // The phase string maps to a label and colour; any unknown phase shows as "Detenida" in
        // grey. The card, headline and dot always update, but the activity log gets a line only
        // when the label or detail differs from the last event for that slot.
        _engine.WindowStatusChanged += (slot, phase, detail) => Dispatcher.Invoke(() =>
        {
            var card = _dashboard.Windows.FirstOrDefault(item => item.Slot == slot);
            if (card is null) return;
            var newPhase = phase switch { "preparing" => "Preparando", "hunting" => "Cazando", "cooldown" => "Enfriamiento", "error" => "Error", _ => "Detenida" };
            // Worked out before _lastWindowDetails is updated below, so a slot's first event
            // always counts as changed.
            var changed = card.Phase != newPhase || !_lastWindowDetails.TryGetValue(slot, out var previousDetail) || previousDetail != detail;
            card.Phase = newPhase;
            card.StatusColor = phase switch { "preparing" or "cooldown" => "#F59E0B", "hunting" => "#0DCAF0", "error" => "#EF4444", _ => "#64748B" };
            EngineHeadline.Text = detail;
            EngineState.Text = card.Phase;
            EngineDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(card.StatusColor));
            _lastWindowDetails[slot] = detail;
            if (changed) AddActivity($"Ventana {slot}: {detail}");
        });
        _engine.GeneralStatusChanged += message => Dispatcher.Invoke(() =>
        {
            EngineHeadline.Text = message;
            AddActivity(message);
            // Any general message containing "detenida", in any case, puts the buttons back into
            // the stopped state.
            if (message.Contains("detenida", StringComparison.OrdinalIgnoreCase)) SetEngineStopped();
        });
        // Each capture reloads the whole history from the server. If that reload fails, the error
        // is ignored and the list keeps its old content.
        _engine.CapturesChanged += () => Dispatcher.Invoke(async () =>
        {
            try
            {
                var captures = await _api.CapturesAsync();
                _dashboard.Captures.Clear();
                foreach (var capture in captures.Items) _dashboard.Captures.Add(capture);
                AddActivity("Turno capturado y registrado correctamente.");
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Under maintenance Start stays disabled and the headline shows the maintenance message in
    /// amber (245,158,11, the same as #F59E0B); otherwise the idle state is shown in grey.
    /// </summary>
    private void SetEngineStopped()
    {
        StartButton.IsEnabled = !_maintenanceActive;
        StopButton.IsEnabled = false;
        EngineHeadline.Text = _maintenanceActive ? _maintenanceMessage : "Motor preparado";
        EngineState.Text = _maintenanceActive ? "Mantenimiento" : "En espera";
        EngineDot.Fill = new SolidColorBrush(_maintenanceActive ? Color.FromRgb(245, 158, 11) : Color.FromRgb(100, 116, 139));
    }

    /// <summary>
    /// Errors from the status call are ignored and the last known state is kept. The dialog and log
    /// line appear only when the active flag or the message differs from what was stored before.
    /// </summary>
    private async Task RefreshMaintenanceAsync(bool showDialog)
    {
        try
        {
            var status = await _api.MaintenanceAsync();
            var changed = status.Active != _maintenanceActive || !string.Equals(status.Message, _maintenanceMessage, StringComparison.Ordinal);
            _maintenanceActive = status.Active;
            _maintenanceMessage = string.IsNullOrWhiteSpace(status.Message) ? "Estamos en mantenimiento" : status.Message;
            if (_maintenanceActive)
            {
                StartButton.IsEnabled = false;
                EngineHeadline.Text = _maintenanceMessage;
                EngineState.Text = "Mantenimiento";
                EngineDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                if (changed) AddActivity(_maintenanceMessage);
                if (showDialog && changed)
                    MessageBox.Show(_maintenanceMessage, "Phoenix Ultra 3 en mantenimiento", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (_engine?.Running != true)
            {
                SetEngineStopped();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true, letting startup continue, when the release is not mandatory, when the literal
    /// 42 is at least the minimum supported code, or when the check itself fails.
    /// </summary>
    private async Task<bool> EnsureCurrentVersionAsync()
    {
        try
        {
            var release = await _api.WindowsReleaseAsync();
            if (!release.Mandatory || 42 >= release.MinimumSupportedCode) return true;
            var result = MessageBox.Show(
                $"Debes instalar Phoenix Ultra 3 para Windows {release.VersionName} para continuar. ¿Quieres abrir la descarga oficial ahora?",
                "Actualización obligatoria",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                // Opens the download URL with the shell; a failure to launch is ignored and the
                // window still closes.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(release.DownloadUrl) { UseShellExecute = true }); }
                catch { }
            }
            // Set before Close so OnClosing does not hide the window to the tray instead of
            // closing it.
            _allowExit = true;
            Close();
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Menu handlers run on WinForms events, so WPF work goes through Dispatcher.Invoke. Both the
    /// stop and exit items await the engine stop before changing the window.
    /// </summary>
    private void InitializeTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Abrir Phoenix Ultra 3", null, (_, _) => Dispatcher.Invoke(RestoreFromTray));
        menu.Items.Add("Detener búsqueda", null, async (_, _) =>
        {
            if (_engine is not null) await _engine.StopAsync("Búsqueda detenida");
            Dispatcher.Invoke(SetEngineStopped);
        });
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Salir", null, async (_, _) =>
        {
            if (_engine is not null) await _engine.StopAsync("Aplicación cerrada");
            Dispatcher.Invoke(() =>
            {
                _allowExit = true;
                Close();
            });
        });

        _trayIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Phoenix Ultra 3",
            ContextMenuStrip = menu,
            Visible = true
        };
        // A double-click on the icon restores the window, just like the first menu item.
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(RestoreFromTray);
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // Minimising hides to the tray only while the engine runs; otherwise it is a normal
        // minimise.
        if (WindowState == WindowState.Minimized && _engine?.Running == true)
            HideToTray();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // While the engine runs and no exit was requested, closing is cancelled and the window
        // only hides.
        if (!_allowExit && _engine?.Running == true)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_trayIcon is not null)
        {
            // Hidden before disposal so the icon leaves the notification area.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        base.OnClosed(e);
    }

    private void HideToTray()
    {
        ShowInTaskbar = false;
        Hide();
        if (!_trayNoticeShown && _trayIcon is not null)
        {
            // Shown for 3500 ms, and only on the first hide.
            _trayIcon.ShowBalloonTip(3500, "Phoenix Ultra 3", "La búsqueda continúa activa en segundo plano.", Forms.ToolTipIcon.Info);
            _trayNoticeShown = true;
        }
    }

    private void RestoreFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void SetLoginBusy(bool busy)
    {
        LoginButton.IsEnabled = !busy;
        LoginButton.Content = busy ? "CONECTANDO…" : "INGRESAR AL SISTEMA";
        LoginError.Visibility = Visibility.Collapsed;
    }

    private void ShowLoginError(string message)
    {
        LoginError.Text = message;
        LoginError.Visibility = Visibility.Visible;
    }

    private void AddActivity(string message)
    {
        // Newest entries go first; the loop trims the oldest so at most 30 remain.
        _activity.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
        while (_activity.Count > 30) _activity.RemoveAt(_activity.Count - 1);
    }

    /// <summary>
    /// Reads or creates a persisted ID under LocalApplicationData\PhoenixUltra3\installation.id; a
    /// new one is "windows-" followed by 32 hex digits. If any file access fails, it returns an ID
    /// built from the machine and user names, which is not saved.
    /// </summary>
    internal static string InstallationId()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoenixUltra3");
        var file = Path.Combine(root, "installation.id");
        try
        {
            Directory.CreateDirectory(root);
            if (File.Exists(file)) return File.ReadAllText(file).Trim();
            var created = $"windows-{Guid.NewGuid():N}";
            File.WriteAllText(file, created);
            return created;
        }
        catch
        {
            return "windows-" + Environment.MachineName + "-" + Environment.UserName;
        }
    }

    /// <summary>
    /// Returns the fallback unless root is an object and the property exists as a JSON string.
    /// </summary>
    private static string Text(JsonElement root, string property, string fallback = "")
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;

    /// <summary>
    /// Only a literal JSON true counts; strings such as "true" or numbers give false.
    /// </summary>
    private static bool Bool(JsonElement root, string property)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns an empty list unless the property is an array; non-string and blank items are
    /// dropped.
    /// </summary>
    private static List<string> Strings(JsonElement root, string property)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Array)
            return [];
        return value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString() ?? "").Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
    }

    /// <summary>
    /// Example: "12345678" becomes "••••5678"; a blank value or one shorter than four characters
    /// shows "vinculado".
    /// </summary>
    private static string MaskTelegramId(string value)
        => string.IsNullOrWhiteSpace(value) || value.Length < 4 ? "vinculado" : "••••" + value[^4..];

    /// <summary>
    /// Example: {"detail":"Credenciales inválidas"} loses the {"detail": prefix, then the trim
    /// removes the quotes and the closing brace, leaving Credenciales inválidas.
    /// </summary>
    private static string CleanMessage(string value)
        => value.Replace("{\"detail\":", "").Trim(' ', '"', '{', '}');
}
