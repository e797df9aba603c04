namespace ValsaNia.Features.ApplicationFeatures.Modes;

/// <summary>
/// Payload předávaný při aktivaci režimu Nastavení - určuje, jaká záložka (a volitelně
/// fokusovaný řádek) se má v něm po otevření zobrazit.
/// </summary>
/// <param name="OpenTab">Název záložky k vybrání.</param>
/// <param name="ContextId">Nepovinné lokální ID v rámci záložky pro cílené rozbalení.</param>
public sealed record SettingsActivationPayload(string OpenTab, string? ContextId = null);
