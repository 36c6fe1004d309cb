namespace PhoenixUltra3.Windows.Services;

public sealed record RiderCredentials(string Email, string Password);
