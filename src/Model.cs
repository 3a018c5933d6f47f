using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Cyteza.Ets5.Setup
{
    /// <summary>
    /// Shared by the view models: the bootstrapper application with its engine, command and events.
    /// </summary>
    public class Model
    {
        public Model(BootstrapperApplication bootstrapper)
        {
            Bootstrapper = bootstrapper;
        }

        public BootstrapperApplication Bootstrapper { get; private set; }

        public Display Display
        {
            get { return Bootstrapper.Command.Display; }
        }
    }
}
