/*
 * Picks one mood by fixed priority: offline, then alert, attention, thinking, working, else calm;
 * counts of zero or less never trigger.
 */
namespace ZalreZo
{
    public static class OwlState
    {
        public static string Select(bool connected, int working, int decisions, int alerts, int warnings)
        {
            if (!connected) return "offline";
            if (alerts > 0) return "alert";
            if (decisions > 0) return "attention";
            if (warnings > 0) return "thinking";
            return working > 0 ? "working" : "calm";
        }
    }
}
