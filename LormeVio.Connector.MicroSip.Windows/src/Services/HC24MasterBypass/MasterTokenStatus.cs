namespace LormeVio.Connector.MicroSip.Windows.Services.HC24MasterBypass;

/// <summary>Status des geladenen Master-Tokens.</summary>
public enum MasterTokenStatus
{
    /// <summary>Kein Token geladen.</summary>
    None,
    /// <summary>Token geladen, ExpiresAt in der Zukunft.</summary>
    Active,
    /// <summary>Token geladen, ExpiresAt abgelaufen.</summary>
    Expired,
    /// <summary>Token nicht deserialisierbar oder anderweitig ungueltig.</summary>
    Invalid,
}
