/*
 * Dialog that configures one slot: it pre-fills fields from a stored JSON row and the locally
 * saved Rider login, detects zones for the chosen country through the API runtime and
 * RiderZoneDetector, and on save sends the configuration to the API before storing the credentials
 * locally. _detection and _zones are shared state: saving needs a detection result, and picking a
 * country other than the detected one discards both. DialogResult true signals a successful save.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PhoenixUltra3.Windows.Services;

namespace PhoenixUltra3.Windows;

public partial class WindowEditor : Window
{
    private readonly int _slot;
    private readonly string _accountEmail;
    private readonly string _installationId;
    private readonly PhoenixApiClient _api;
    private readonly LocalCredentialStore _credentialStore;
    /// <summary>
    /// Stored configuration row for this slot; only an object value pre-fills the form.
    /// </summary>
    private readonly JsonElement? _existing;
    private readonly System.Collections.ObjectModel.ObservableCollection<ZoneChoice> _zones = new();
    /// <summary>
    /// Last detection, or one rebuilt from the stored catalog; while null, Save refuses.
    /// </summary>
    private ZoneDetectionResult? _detection;

    public WindowEditor(
        int slot,
        string accountEmail,
        string installationId,
        PhoenixApiClient api,
        LocalCredentialStore credentialStore,
        JsonElement? existing)
    {
        InitializeComponent();
        _slot = slot;
        _accountEmail = accountEmail;
        _installationId = installationId;
        _api = api;
        _credentialStore = credentialStore;
        _existing = existing;
        TitleText.Text = $"Configurar ventana {slot}";
        ZonesList.ItemsSource = _zones;
        CountryBox.ItemsSource = RiderZoneDetector.Countries;
        CountryBox.SelectedIndex = 0;
        MinimumHoursBox.ItemsSource = new[] { "2", "3", "4", "5", "6" };
        // Builds 96 quarter-hour labels from "00:00" to "23:45"; "23:59" is appended so the end of
        // the day can be chosen.
        var times = Enumerable.Range(0, 96)
            .Select(i => TimeSpan.FromMinutes(i * 15).ToString(@"hh\:mm"))
            .ToList();
        StartTimeBox.ItemsSource = times.Append("23:59").Distinct().ToList();
        EndTimeBox.ItemsSource = times.Append("23:59").Distinct().ToList();
        StartTimeBox.SelectedItem = "00:00";
        EndTimeBox.SelectedItem = "23:59";
        MinimumHoursBox.SelectedItem = "4";
        AnyHourBox.IsChecked = false;
        DateBox.DisplayDateStart = DateTime.Today;
        DateBox.SelectedDate = DateTime.Today.AddDays(1);
        LoadExisting();
    }

    private void LoadExisting()
    {
        // Credentials come from the local store, not the row, so they fill in even when the slot
        // has no stored configuration.
        var credentials = _credentialStore.Load(_accountEmail, _slot);
        if (credentials != null)
        {
            RiderEmailBox.Text = credentials.Email;
            RiderPasswordBox.Password = credentials.Password;
        }
        if (_existing is not { ValueKind: JsonValueKind.Object } row) return;
        var countryCode = Text(row, "country_code", "uy");
        // An unknown country code falls back to the first listed country.
        CountryBox.SelectedItem = RiderZoneDetector.Countries.FirstOrDefault(item => item.Code == countryCode)
            ?? RiderZoneDetector.Countries[0];
        if (DateTime.TryParseExact(Text(row, "fecha", ""), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsedDate))
            DateBox.SelectedDate = parsedDate;
        // Missing properties take these defaults, so a row without "fin" shows "23:45" rather than
        // the constructor's "23:59".
        Select(MinimumHoursBox, Text(row, "minHs", "4"));
        Select(StartTimeBox, Text(row, "inicio", "00:00"));
        Select(EndTimeBox, Text(row, "fin", "23:45"));
        // A row without a boolean cualquier_hora leaves the any-hour box checked.
        AnyHourBox.IsChecked = Bool(row, "cualquier_hora", true);
        var catalog = ZoneCatalog(row);
        var selected = Strings(row, "zonas_ids").ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var zone in catalog)
            _zones.Add(new ZoneChoice(zone, selected.Contains(zone.Id)));
        // The country is selected above before _detection is set, so CountryBox_SelectionChanged
        // sees no detection and keeps the zones just added. Only a non-empty stored catalog
        // rebuilds a detection, letting Save work without detecting again.
        if (catalog.Count > 0)
        {
            var country = (CountryOption)CountryBox.SelectedItem;
            _detection = new ZoneDetectionResult(
                country.Code,
                country.Name,
                Text(row, "base_url", country.BaseUrl),
                Text(row, "time_zone", country.TimeZone),
                Text(row, "city_id", ""),
                Text(row, "city_name", Text(row, "region", "Ciudad detectada")),
                catalog);
            ZoneStatusText.Text = $"{_detection.CityName}: {catalog.Count} zonas disponibles.";
        }
    }

    private async void DetectButton_Click(object sender, RoutedEventArgs e)
    {
        var email = RiderEmailBox.Text.Trim();
        var password = RiderPasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show("Completa el correo y la contraseña Rider.", "Detectar zonas",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (CountryBox.SelectedItem is not CountryOption country) return;
        SetBusy(true, "Detectando ciudad y zonas reales…");
        try
        {
            // Runtime settings are fetched anew for each detection and passed to the detector
            // along with the installation id.
            var runtime = await _api.RiderRuntimeAsync();
            var detection = await new RiderZoneDetector().DetectAsync(
                runtime, country, email, password, _installationId);
            _detection = detection;
            // A new detection replaces the whole list with every zone unselected, dropping earlier
            // choices.
            _zones.Clear();
            foreach (var zone in detection.Zones) _zones.Add(new ZoneChoice(zone, false));
            ZoneStatusText.Text = $"{detection.CityName}: {detection.Zones.Count} zonas disponibles. Selecciona una o más.";
        }
        catch (Exception error)
        {
            // The message stays in the status line because SetBusy(false) passes no text.
            ZoneStatusText.Text = error.Message;
            MessageBox.Show(error.Message, "No se pudieron detectar las zonas",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var email = RiderEmailBox.Text.Trim();
        var password = RiderPasswordBox.Password;
        var selected = _zones.Where(item => item.IsSelected).Select(item => item.Zone).ToList();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password)) { Warn("Completa la cuenta Rider."); return; }
        if (DateBox.SelectedDate is null) { Warn("Selecciona una fecha."); return; }
        // A detection is needed as well as a selection, since country, URL, time zone and city
        // come from it.
        if (_detection is null || selected.Count == 0) { Warn("Detecta las zonas y selecciona al menos una."); return; }
        // Times come from the boxes' text, so typed values are checked too; both must match HH:mm
        // exactly.
        var startText = StartTimeBox.Text.Trim();
        var endText = EndTimeBox.Text.Trim();
        var minimumText = MinimumHoursBox.SelectedItem?.ToString() ?? "4";
        if (!TimeOnly.TryParseExact(startText, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) ||
            !TimeOnly.TryParseExact(endText, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
        { Warn("Usa horarios válidos en formato HH:mm."); return; }
        // Property names match the keys LoadExisting reads back; region repeats the city name, and
        // zonas_catalog keeps the full detected list so reopening needs no new detection.
        var configuration = new
        {
            country_code = _detection.CountryCode,
            country_name = _detection.CountryName,
            base_url = _detection.BaseUrl,
            time_zone = _detection.TimeZone,
            city_id = _detection.CityId,
            city_name = _detection.CityName,
            region = _detection.CityName,
            fecha = DateBox.SelectedDate.Value.ToString("yyyy-MM-dd"),
            inicio = startText,
            fin = endText,
            minHs = minimumText,
            cualquier_hora = AnyHourBox.IsChecked == true,
            zonas = selected.Select(zone => zone.Name).ToList(),
            zonas_ids = selected.Select(zone => zone.Id).ToList(),
            zonas_catalog = _detection.Zones.Select(zone => new
            {
                id = zone.Id,
                name = zone.Name,
                city_id = zone.CityId,
                geo_zone_name = zone.GeoZoneName
            }).ToList()
        };
        SetBusy(true, "Guardando configuración…");
        try
        {
            // Credentials are stored locally only after the API save succeeds; any failure in
            // either step is shown and leaves the dialog open.
            await _api.SaveConfigurationAsync(_slot, configuration);
            _credentialStore.Save(_accountEmail, _slot, new RiderCredentials(email, password));
            DialogResult = true;
        }
        catch (Exception error) { Warn(error.Message); }
        finally { SetBusy(false); }
    }

    private void AnyHourBox_Changed(object sender, RoutedEventArgs e) => ScheduleGrid.IsEnabled = AnyHourBox.IsChecked != true;

    private void CountryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clears only when a detection exists for a different country; reselecting the detected
        // country keeps the list.
        if (CountryBox.SelectedItem is not CountryOption country || _detection is null || _detection.CountryCode == country.Code) return;
        _detection = null; _zones.Clear();
        ZoneStatusText.Text = "Detecta las zonas disponibles para el país seleccionado.";
    }
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void SetBusy(bool busy, string? text = null)
    {
        // Both buttons are disabled together, so detection and save can't overlap.
        DetectButton.IsEnabled = SaveButton.IsEnabled = !busy;
        if (text != null) ZoneStatusText.Text = text;
    }
    private static void Warn(string message) => MessageBox.Show(message, "Phoenix Ultra 3", MessageBoxButton.OK, MessageBoxImage.Information);
    /// <summary>
    /// A value missing from the list leaves the current selection, unless the box is editable: a
    /// stored "10:10" is then shown as typed text.
    /// </summary>
    private static void Select(ComboBox box, string value)
    { if (box.Items.Contains(value)) box.SelectedItem = value; else if (box.IsEditable) box.Text = value; }
    /// <summary>
    /// Non-string values return their raw JSON text, so a stored number 4 reads as "4".
    /// </summary>
    private static string Text(JsonElement root, string property, string fallback = "") => root.TryGetProperty(property, out var node) ? node.ToString() : fallback;
    /// <summary>
    /// Only JSON true or false counts; a string "true" takes the fallback.
    /// </summary>
    private static bool Bool(JsonElement root, string property, bool fallback) => root.TryGetProperty(property, out var node) && node.ValueKind is JsonValueKind.True or JsonValueKind.False
        ? node.GetBoolean() : fallback;
    private static List<string> Strings(JsonElement root, string property) => root.TryGetProperty(property, out var node) && node.ValueKind == JsonValueKind.Array
        ? node.EnumerateArray().Select(item => item.ToString()).Where(item => !string.IsNullOrWhiteSpace(item)).ToList() : [];
    /// <summary>
    /// Entries lacking an id or a name are skipped, so a partial catalog still loads.
    /// </summary>
    private static List<ZoneOption> ZoneCatalog(JsonElement root) =>
        root.TryGetProperty("zonas_catalog", out var node) && node.ValueKind == JsonValueKind.Array
            ? node.EnumerateArray().Select(item => new ZoneOption(
                Text(item, "id", ""), Text(item, "name", ""), Text(item, "city_id", ""), Text(item, "geo_zone_name", "")))
                .Where(item => item.Id.Length > 0 && item.Name.Length > 0).ToList()
            : [];
    /// <summary>
    /// Pairs a zone with its checked state; IsSelected is settable so the list can change it.
    /// </summary>
    public sealed class ZoneChoice
    {
        public ZoneChoice(ZoneOption zone, bool selected) { Zone = zone; IsSelected = selected; }
        public ZoneOption Zone { get; }
        public bool IsSelected { get; set; }
    }
}
