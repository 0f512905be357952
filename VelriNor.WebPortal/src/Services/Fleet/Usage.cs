namespace VelriNor.WebPortal.Services.Fleet
{
    /// <summary>Usage-bar arithmetic shared by the Computers page's inline bars and the
    /// inspector's larger ones. The thresholds are the Console's own usage-bar severity rows
    /// — below 75% is healthy, below 90% is a
    /// warning, and at 90% or more is a critical that also drives the dashboard's unhealthy
    /// counter.</summary>
    public static class Usage
    {
        /// <summary>-1 means "not available" (a workstation with no battery) and draws an empty
        /// bar; anything else is clamped to 0–100 so a malformed agent value cannot change the
        /// bar's width.</summary>
        public static double Clamp(double pct) =>
            double.IsNaN(pct) ? 0 : Math.Clamp(pct, 0, 100);

        /// <summary>The bar's state class: "ok" below 75%, "warning" from 75%, "danger" from 90%.</summary>
        public static string Tone(double pct)
        {
            double p = Clamp(pct);
            return p >= 90 ? "danger" : p >= 75 ? "warning" : "ok";
        }

        /// <summary>The bar's label, always a whole number — the Console's usage bars are too
        /// narrow for precision.</summary>
        public static string Percent(double pct) => $"{Clamp(pct):0}%";
    }
}
