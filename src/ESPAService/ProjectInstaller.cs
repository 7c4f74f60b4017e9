/*
 * Found by installation tools through RunInstaller; the constructor adds the designer-built
 * service installers.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace ESPAService
{
  [RunInstaller(true)]
  public partial class ProjectInstaller: Installer
  {
    public ProjectInstaller()
    {
      InitializeComponent();
    }
  }
}
