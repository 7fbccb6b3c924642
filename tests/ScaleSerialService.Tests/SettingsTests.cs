/*
 * Checks how GetScaleEntity turns a scale.txt into one entity per section, in file order. The
 * first test uses a CRLF file with a global section, two scale sections and dbcon, and checks each
 * value plus the defaults for a key with no value or an empty one. The second uses LF endings,
 * mixed-case headers and no blank lines between sections, and checks that keys stay on their own
 * section.
 */
using System.IO;
using System.Linq;
using ScaleSerialService.Functions;
using Xunit;

namespace ScaleSerialService.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void GetScaleEntityReadsEachSectionWithItsValuesAndTheDefaults()
        {
            // GetTempFileName creates an empty file with a unique name, which the next line
            // overwrites.
            string path = Path.GetTempFileName();
            // "baud" with no equals sign and "datetime=" with an empty value are there to exercise
            // the defaults.
            File.WriteAllText(path, string.Join("\r\n", "[global]", "scaledir=/tmp/scales", "i21=127.0.0.1:8021/i21/", "company=ACME", "line=5", "textlength=10", "",
                "[truck]", "deviceid=3", "com=/dev/ttyS1", "baud", "databits=7", "parity=Even", "stopbit=Two", "handshake=None", "interface=rs485", "datetime=", "devicetype=1", "",
                "[grader]", "deviceid=4", "com=/dev/ttyS2", "baud=4800", "datetime=true", "devicetype=2", "",
                "[dbcon]", "server=db1", "database=i21", "user=sa", "password=secret", ""));

            var scales = ScaleSerialController.GetScaleEntity(path);

            // ServiceName keeps the brackets of each header, while FileName holds the bare name.
            Assert.Equal(new[] { "[global]", "[truck]", "[grader]", "[dbcon]" }, scales.Select(s => s.ServiceName));
            var global = scales[0];
            Assert.Equal(new object[] { "/tmp/scales", "127.0.0.1:8021/i21/", "ACME", 5, 10 }, new object[] { global.FilePath, global.i21Host, global.CompanyName, global.Line, global.TextLength });
            var truck = scales[1];
            // The 9600 for the bare baud key and the false for the empty datetime are defaults
            // filled in by the parser.
            Assert.Equal(new object[] { "truck", 3, "/dev/ttyS1", 9600, 7, "Even", "Two", "None", "rs485", false, 1 },
                new object[] { truck.FileName, truck.ScaleDevice, truck.PortName, truck.BaudRate, truck.DataBit, truck.Parity, truck.StopBit, truck.HandShake, truck.InterfaceType, truck.ShowDateTime, truck.intDeviceType });
            var grader = scales[2];
            Assert.Equal(new object[] { 4, "/dev/ttyS2", 4800, true, 2 }, new object[] { grader.ScaleDevice, grader.PortName, grader.BaudRate, grader.ShowDateTime, grader.intDeviceType });
            var dbcon = scales[3];
            Assert.Equal(new[] { "db1", "i21", "sa", "secret" }, new[] { dbcon.Server, dbcon.DatabaseName, dbcon.UserName, dbcon.PassWord });
        }

        [Fact]
        public void GetScaleEntityReadsLfEndingsUppercaseHeadersAndSectionsWithNoBlankLineBetween()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[GLOBAL]\nscaledir=/tmp/scales\nline=3\n[Truck]\ndeviceid=7\ncom=/dev/ttyS3\n[dbcon]\nserver=db1\n");

            var scales = ScaleSerialController.GetScaleEntity(path);

            // Headers come back lowercased: [GLOBAL] gives [global] and [Truck] gives [truck].
            Assert.Equal(new[] { "[global]", "[truck]", "[dbcon]" }, scales.Select(s => s.ServiceName));
            // A null PortName on global and a null FilePath on truck show that one section's keys
            // don't carry into another.
            Assert.Equal(new object[] { "/tmp/scales", 3, null }, new object[] { scales[0].FilePath, scales[0].Line, scales[0].PortName });
            Assert.Equal(new object[] { "truck", 7, "/dev/ttyS3", null }, new object[] { scales[1].FileName, scales[1].ScaleDevice, scales[1].PortName, scales[1].FilePath });
            Assert.Equal("db1", scales[2].Server);
        }
    }
}
