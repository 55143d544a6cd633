using System.ServiceProcess;

namespace CreateAutomaticHostDump
{
    public partial class Service1 : System.ServiceProcess.ServiceBase
    {
        private void InitializeComponent()
        {
            ServiceName = "Service1";
        }
        private System.ComponentModel.IContainer components = null;
        private bool active = true;
    }
}
