using System.ServiceProcess;

namespace ESPAService
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Komponenten-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
          this.serviceProcessInstaller1 = new ServiceProcessInstaller();
          this.serviceInstaller1 = new ServiceInstaller();
          this.serviceProcessInstaller1.Password = null;
          this.serviceProcessInstaller1.Username = null;
          this.serviceInstaller1.ServiceName = "ESPAService";
          this.Installers.AddRange(new System.Configuration.Install.Installer[] {
          this.serviceProcessInstaller1,
          this.serviceInstaller1});

        }

        #endregion
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
    }
}
