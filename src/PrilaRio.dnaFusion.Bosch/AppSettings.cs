using System;
using System.Configuration;

namespace PrilaRio.dnaFusion.Bosch
{
    /// <summary>
    /// Driver-wide settings from the appSettings of the driver's own exe.config
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// Seconds a controller waits before it connects again after a failure
        /// </summary>
        public static int ReconnectDelay { get; private set; } = 30;

        public static void LoadSettings()
        {
            try
            {
                var settings = ConfigurationManager.OpenExeConfiguration(typeof(AppSettings).Assembly.Location).AppSettings.Settings;
                if (int.TryParse(settings["ReconnectDelay"]?.Value, out var reconnectDelay))
                    ReconnectDelay = reconnectDelay;
            }
            catch (Exception ex)
            {
                Log.WriteException("AppSettings: Error loading settings", ex);
            }

            Log.WriteLine($"AppSettings: ReconnectDelay={ReconnectDelay}s");
        }
    }
}
