/*
 * Installs the built service with Mono's installutil in a fresh folder whose scale.txt has one
 * scale section, silo, then checks that Service.config starts with that name and that uninstalling
 * prints it back.
 */
using System.IO;
using Xunit;

namespace ScaleSerialService.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallKeepsTheScaleNameInServiceConfigAndUninstallReadsItBack()
        {
            string dir = ServiceFolder.Make("[global]\nscaledir=/tmp/scaleserial\n\n[silo]\ndeviceid=1\ncom=/dev/ttyS0\n\n[dbcon]\nserver=db1\n\n");

            var install = ServiceFolder.Start(dir, "mono", "/usr/lib/mono/4.5/installutil.exe ScaleSerialService.exe");
            // Reading all output before WaitForExit keeps the child from blocking on a full
            // redirected pipe.
            install.StandardOutput.ReadToEnd();
            install.WaitForExit();
            Assert.Equal("silo", File.ReadAllLines(Path.Combine(dir, "Service.config"))[0]);

            var uninstall = ServiceFolder.Start(dir, "mono", "/usr/lib/mono/4.5/installutil.exe /u ScaleSerialService.exe");
            string output = uninstall.StandardOutput.ReadToEnd();
            uninstall.WaitForExit();
            Assert.Contains("ServiceNamesilo", output);
        }
    }
}
