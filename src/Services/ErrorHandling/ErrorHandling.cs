namespace CybeZa.WPF.Services.ErrorHandling;

/// <summary>Hata işleme ad alanı (HostPresenceService bu ad alanını içeri alır); hata günlüğü CrashReporter'dadır.</summary>
internal static class ErrorHandlingNamespace { }
