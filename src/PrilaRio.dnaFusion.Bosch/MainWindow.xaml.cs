/*
 * Hosts a BoschManager as the window's data context while the app runs interactively. The manager
 * is started when the window is built and stopped when it closes.
 */
using Gurock.SmartInspect;
using System;
using System.ServiceProcess;
using System.Windows;

namespace PrilaRio.dnaFusion.Bosch {
  public partial class MainWindow : Window {
    public MainWindow() {
      InitializeComponent();

      var manager = new BoschManager();
      DataContext = manager;
      manager.Start();

      Closed += MainWindow_Closed;
    }

    private void MainWindow_Closed(object sender, EventArgs e) {
      // The pattern test makes a second Closed call, or a replaced context, a no-op; clearing
      // DataContext afterwards ensures Stop runs only once.
      if (!(DataContext is BoschManager m)) return;
      m.Stop();
      DataContext = null;
    }
  }
}
