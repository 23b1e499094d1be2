namespace SimpleBlackBox.Core
{
    /// <summary>
    /// The session-only test shields: plain static flags, off at start, so they reset when the game
    /// restarts. Each blocked hit is reported in chat; none goes into the recorder, which keeps
    /// shielded test runs out of the record.
    /// </summary>
    internal static class TestShield
    {
        internal static bool GodMode;
        internal static bool CruiserInvuln;

        /// <summary>The shields' part of the /bb status line.</summary>
        internal static string StatusFragment() =>
            $"invuln={(CruiserInvuln ? "on" : "off")} god={(GodMode ? "on" : "off")}";

        internal static void NotifyCruiserDamageSaved(int amount, string kind = null) =>
            ChatUtil.Send($"🛡 Cruiser shield blocked {amount} {(kind != null ? kind + " " : "")}damage.");

        internal static void NotifyCruiserDestructionSaved(string path = null) =>
            ChatUtil.Send($"🛡 Cruiser shield blocked its destruction{(path != null ? $" ({path})" : "")}.");

        internal static void NotifyPlayerDamageSaved(int damage, string detail) =>
            ChatUtil.Send($"🛡 God mode blocked {damage} damage to you ({detail}).");

        internal static void NotifyPlayerDeathSaved(string cause) =>
            ChatUtil.Send($"🛡 God mode blocked your death ({cause}).");
    }
}
