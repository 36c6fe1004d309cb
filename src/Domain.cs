/*
 * Defines the JSON shapes the client reads from the server and the view models the dashboard binds
 * to. A heartbeat response carries a list of remote commands and a maintenance notice, and the
 * release record describes a published Windows build. Each card view model raises change
 * notifications for only three properties: selection, phase and status colour. The dashboard model
 * holds the card and capture lists.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace PhoenixUltra3.Windows;

/// <summary>
/// Message has a default of null, so a command can be built with only an id and a kind.
/// </summary>
public sealed record RemoteCommand(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("message")] string? Message = null
);

public sealed record MaintenanceInfo(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("message")] string Message
);

/// <summary>
/// The server's keys are in snake_case, so deserialization matches these parameters only through
/// the property-name attributes.
/// </summary>
public sealed record WindowsReleaseInfo(
    [property: JsonPropertyName("version_code")] int VersionCode,
    [property: JsonPropertyName("version_name")] string VersionName,
    [property: JsonPropertyName("minimum_supported_code")] int MinimumSupportedCode,
    [property: JsonPropertyName("mandatory")] bool Mandatory,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("sha256")] string Sha256
);

public sealed record HeartbeatResponse(
    [property: JsonPropertyName("commands")] List<RemoteCommand> Commands,
    [property: JsonPropertyName("maintenance")] MaintenanceInfo Maintenance
);

public sealed class WindowCardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// These starting values are what a new card shows until the first status update.
    /// </summary>
    private string _phase = "Detenida";
    private string _statusColor = "#64748B";
    private bool _selected;

    /// <summary>
    /// Slot and Enabled are set only at creation. The text properties below raise no change event,
    /// so a bound view will not show later edits to them.
    /// </summary>
    public int Slot { get; init; }
    public bool Enabled { get; init; }
    public string RiderEmail { get; set; } = "Sin configurar";
    public string Date { get; set; } = "Selecciona una fecha";
    public string Schedule { get; set; } = "Cualquier horario";
    public string City { get; set; } = "Ciudad pendiente";
    public string ZonesPreview { get; set; } = "Detecta y selecciona zonas";
    public string MinimumHours { get; set; } = "4 h mínimo";

    public bool Selected
    {
        get => _selected;
        // These setters raise PropertyChanged every time, even when the new value equals the old
        // one.
        set { _selected = value; OnPropertyChanged(); }
    }

    public string Phase
    {
        get => _phase;
        set { _phase = value; OnPropertyChanged(); }
    }

    public string StatusColor
    {
        get => _statusColor;
        set { _statusColor = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the name of the calling property, so the setters pass no argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class DashboardViewModel
{
    /// <summary>
    /// ObservableCollection notifies bound lists when items are added or removed.
    /// </summary>
    public ObservableCollection<WindowCardViewModel> Windows { get; } = new();
    public ObservableCollection<CaptureItem> Captures { get; } = new();
}
