/*
 * Checks device discovery and host lookup. The scan returns the two devices in order, each with
 * its host name, address, module type and a MAC. A host name and its IP address reach the same
 * device's digital lines. An unknown host fails in the task constructor with InitializeFailed, and
 * the message follows the thread's current culture.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace FENLERIO.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void ScanListsBothStandInDevices()
        {
            var devices = FENLERIODevice.ScanDevices();

            Assert.Equal(new[] { "localhost", "sim-mcm204-2" }, devices.Select(d => d.HostName));
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, devices.Select(d => d.Ip));
            Assert.All(devices, d => Assert.Equal("FENLERIO", d.ModuleType));
            Assert.All(devices, d => Assert.False(string.IsNullOrEmpty(d.Mac)));
        }

        [Fact]
        public void HostNameAndIpOpenTheSameDevice()
        {
            var output = new FENLERIODOTask("localhost");
            output.AddChannel(new[] { 2 });
            var input = new FENLERIODITask("127.0.0.1");
            input.AddChannel(new[] { 2 });
            var read = new bool[1];

            output.WriteSinglePoint(new[] { true });
            input.ReadSinglePoint(ref read);
            Assert.True(read[0]);
            output.WriteSinglePoint(new[] { false });
            input.ReadSinglePoint(ref read);
            Assert.False(read[0]);
        }

        [Fact]
        public void UnknownHostFailsWithALocalizedMessage()
        {
            var english = Assert.Throws<JYDriverException>(() => new FENLERIOAITask("no-such-host"));
            Assert.Equal((int)JYDriverExceptionPublic.InitializeFailed, english.ErrorCode);
            Assert.Contains("initialization failed", english.Message);

            var culture = Thread.CurrentThread.CurrentCulture;
            // The culture is switched for one constructor call and restored in finally, so later
            // code on this thread keeps the original culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
            try
            {
                var chinese = Assert.Throws<JYDriverException>(() => new FENLERIODITask("no-such-host"));
                Assert.Equal((int)JYDriverExceptionPublic.InitializeFailed, chinese.ErrorCode);
                Assert.Contains("初始化失败", chinese.Message);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
