namespace CybeZa.WPF.Services.Data;

/// <summary>
/// PostgreSQL çalışma zamanı dağıtımının sonucu.
/// </summary>
public sealed record PgDeployResult(
    string BinDir,           // Hedefteki bin klasörü
    bool Deployed,           // Paket hedefe kopyalandı
    bool NeedsServiceStopForUpgrade); // Servis çalışıyor; güncelleme için durdurulmalı

internal enum DeployDecision { Skip, Deploy }
