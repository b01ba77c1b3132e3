using Gurock.SmartInspect;
using System;
using System.ServiceProcess;
using System.Windows;

namespace PrilaRio.dnaFusion.Bosch {
  public partial class MainWindow : Window {
    public MainWindow() {
      InitializeComponent();

      var bc = new BoschManager();
      DataContext = bc;
      bc.Start();

      Closed += Window1_Closed;
    }

    private void Window1_Closed(object sender, EventArgs e) {
      if (!(DataContext is BoschManager m)) return;
      m.Stop();
      DataContext = null;
    }
  }
}
