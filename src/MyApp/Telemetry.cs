using System;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace MyApp
{
    /// <summary>
    /// Track and FlushNow do nothing until Init has created the client.
    /// </summary>
    public static class Telemetry
    {
        private static TelemetryClient _client;

        /// <summary>
        /// Each call adds another pair of global handlers, so call it once.
        /// </summary>
        public static void Init(string connectionString, string release = null, string environment = "production")
        {
            var config = TelemetryConfiguration.CreateDefault();
            config.ConnectionString = connectionString;

            _client = new TelemetryClient(config);

            // Optional: stamp build/environment consistently
            if (!string.IsNullOrWhiteSpace(release))
                _client.Context.Component.Version = release;

            if (!string.IsNullOrWhiteSpace(environment))
                _client.Context.GlobalProperties["environment"] = environment;

            // Catch crashes that escape normal exception handling
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject need not be an Exception, so its text is wrapped to stay
                // trackable.
                var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "UnhandledException");
                Track(ex);
                // The process is terminating here, so buffered telemetry is sent now or lost.
                FlushNow();
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Track(e.Exception);
                // Marks the exception observed so it is not rethrown.
                e.SetObserved();
                FlushNow();
            };
        }

        /// <summary>
        /// Hook Avalonia’s dispatcher so UI thread exceptions don’t “just die”.
        /// Call this once you have app.Dispatcher.
        /// </summary>
        public static void HookAvaloniaDispatcher(Avalonia.Threading.Dispatcher dispatcher)
        {
            dispatcher.UnhandledException += (_, e) =>
            {
                // Only records it; e.Handled is left unset, so Avalonia's default handling still
                // applies.
                Track(e.Exception);
            };
        }

        public static void Track(Exception ex)
        {
            _client?.TrackException(ex);
        }

        public static void Track(string name)
        {
            _client?.TrackEvent(name);
        }

        /// <summary>
        /// Blocks the calling thread for at least 300 ms, even when called from the UI thread.
        /// </summary>
        public static void FlushNow()
        {
            _client?.Flush();
            // optional tiny delay to increase odds the buffer hits network during crashes
            System.Threading.Thread.Sleep(300);
        }
    }
}
