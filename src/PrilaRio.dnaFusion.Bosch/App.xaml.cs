/*
 * WPF application class for the service's desktop front end. The constructor hooks dispatcher
 * exception logging and publishes a taskbar jump list before any window exists. OnStartup then
 * registers a handler that moves keyboard focus into each window as it loads. Unhandled UI-thread
 * exceptions are logged through SmartInspect together with their inner exception, and only
 * ArgumentExceptions are marked handled.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Shell;
using Gurock.SmartInspect;

namespace PrilaRio.dnaFusion.Bosch
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        public App()
        {
            // Subscribing in the constructor, rather than in OnStartup, means exceptions thrown
            // during startup and the first window load also reach the logger.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            ConfigureJumpLists();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A class handler fires for every Window created later in the process, including
            // dialogs, not just the main window, so each one gets its initial focus set without
            // per-window code.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _e) =>
                {
                    var window = _e.Source as Window;
                    if (window == null) return;
                    // This pauses for 100 ms on the thread raising Loaded before focus is
                    // requested.
                    System.Threading.Thread.Sleep(100);
                    // Focus goes to the first focusable element in tab order, so the keyboard
                    // works without the user clicking into the window first.
                    window.Dispatcher.Invoke(new Action(() => window.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First))));
                }));
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The outer exception is always logged, and the inner one is logged separately under
            // the title "InnerException" when present.
            SiAuto.Main.LogException(e.Exception);

            if (e.Exception.InnerException != null)
            {
                SiAuto.Main.LogException("InnerException", e.Exception.InnerException);
            }

            // Only ArgumentException and its subclasses are swallowed; every other exception stays
            // unhandled and takes WPF's default path, which ends the application.
            if (e.Exception is System.ArgumentException)
            {
                e.Handled = true;
            }
        }

        private void ConfigureJumpLists()
        {
            // Every task uses this assembly's own file as both the program and its icon, so
            // clicking one starts a new instance with the single verb in Arguments.
            var exe = Assembly.GetExecutingAssembly().Location;
            var jumpList = new JumpList();
            jumpList.JumpItems.Add(new JumpTask
            {
                ApplicationPath = exe,
                IconResourcePath = exe,
                Title = "Start",
                Description = "Start the DNA Fusion Bosch service.",
                CustomCategory = "Service Control",
                Arguments = "start"
            });
            jumpList.JumpItems.Add(new JumpTask
            {
                ApplicationPath = exe,
                IconResourcePath = exe,
                Title = "Stop",
                Description = "Stop the DNA Fusion Bosch service.",
                CustomCategory = "Service Control",
                Arguments = "stop"
            });
            jumpList.JumpItems.Add(new JumpTask
            {
                ApplicationPath = exe,
                IconResourcePath = exe,
                Title = "Restart",
                Description = "Restart the DNA Fusion Bosch service.",
                CustomCategory = "Service Control",
                Arguments = "restart"
            });
            // Install and Uninstall go under a separate "Configure" category, while start, stop
            // and restart share "Service Control".
            jumpList.JumpItems.Add(new JumpTask
            {
                ApplicationPath = exe,
                IconResourcePath = exe,
                Title = "Install",
                Description = "Install the DNA Fusion Bosch service.",
                CustomCategory = "Configure",
                Arguments = "install"
            });
            jumpList.JumpItems.Add(new JumpTask
            {
                ApplicationPath = exe,
                IconResourcePath = exe,
                Title = "Uninstall",
                Description = "Uninstall the DNA Fusion Bosch service.",
                CustomCategory = "Configure",
                Arguments = "uninstall"
            });

            // The list is attached to the running Application, and the shell shows it once the
            // tasks are applied.
            JumpList.SetJumpList(Current, jumpList);
        }
    }

}
