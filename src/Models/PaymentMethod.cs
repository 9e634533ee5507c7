namespace CybeZa.WPF.Models;

/// <summary>Sepetin ödeme yöntemi; varsayılan (0) Nakit.</summary>
public enum PaymentMethod { Nakit, Kart, Veresiye }
