/*
 * Checks that the bootstrapper host can find the setup: the BootstrapperCore.config next to the
 * test assembly must name this assembly, and the assembly's attribute must name the application
 * type.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Cyteza.Ets5.Setup.Tests
{
    public class HostTests
    {
        [Fact]
        public void HostFindsEts5SetupThroughConfigAndAttribute()
        {
            var assembly = typeof(RootViewModel).Assembly;
            // The config file is looked for in the folder of the assembly's CodeBase, which is
            // turned from a URI into a local path first.
            var map = new ExeConfigurationFileMap
            {
                ExeConfigFilename = Path.Combine(Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath), "BootstrapperCore.config")
            };
            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            var host = (HostSection)config.GetSection("wix.bootstrapper/host");
            Assert.Equal(assembly.GetName().Name, host.AssemblyName);

            var attribute = assembly.GetCustomAttribute<BootstrapperApplicationAttribute>();
            Assert.Equal("Cyteza.Ets5.Setup.Ets5Setup", attribute.BootstrapperApplicationType.FullName);
        }
    }
}
