using System.Text.Json.Serialization;

namespace SelreTo;

/// <summary>
/// The settings saved as config.json in the user's application data folder.
/// </summary>
public class OverlayConfig
{
    /// <summary>
    /// The hub username, without the leading @. Empty until set on the command line or in the dialog.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// The toast corner: top-right, bottom-right, top-left or bottom-left.
    /// </summary>
    public string Position { get; set; } = "bottom-right";

    /// <summary>
    /// Whether the rarity chimes play.
    /// </summary>
    public bool Sound { get; set; } = true;

    /// <summary>
    /// "win-" and 16 hex digits, made once on the first load.
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// The hub address. Unset means the built-in hub address.
    /// </summary>
    public string? Server { get; set; }
}

/// <summary>
/// One unlock as the hub sends it inside "unlocks".
/// </summary>
public class UnlockItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("game_name")]
    public string GameName { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("rarity_label")]
    public string RarityLabel { get; set; } = "";

    [JsonPropertyName("rarity_pct")]
    public double RarityPct { get; set; }

    /// <summary>
    /// "#rrggbb".
    /// </summary>
    [JsonPropertyName("rarity_color")]
    public string RarityColor { get; set; } = "";

    [JsonPropertyName("set_completed")]
    public bool SetCompleted { get; set; }

    [JsonPropertyName("icon_url")]
    public string IconUrl { get; set; } = "";
}

/// <summary>
/// Response envelope holding the list of recent unlocks.
/// </summary>
public class RecentUnlocksResponse
{
    /// <summary>
    /// If the "unlocks" key is absent, the initializer leaves an empty list rather than null.
    /// </summary>
    [JsonPropertyName("unlocks")]
    public List<UnlockItem> Unlocks { get; set; } = new();
}
