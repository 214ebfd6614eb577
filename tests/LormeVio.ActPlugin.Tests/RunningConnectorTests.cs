using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using LormeVio.ActHostExample;
using Xunit;

namespace LormeVio.ActPlugin.Tests
{
    /// <summary>
    /// The plug-in on the host example's stand-in ACT! dialling the connector program itself, started as
    /// a process on a free port with a data folder of its own, where it writes the connector-runtime.json
    /// that the plug-in reads. Without a portal key its licence is blocked.
    /// </summary>
    public sealed class RunningConnectorTests : IDisposable
    {
        private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "lormevio-plugin-connector-" + Guid.NewGuid().ToString("N"));
        private readonly Process _connector;
        private readonly ActHost _host = new ActHost();
        private readonly DialogUser _user = new DialogUser(line => { });

        public RunningConnectorTests()
        {
            // tests/LormeVio.ActPlugin.Tests/bin/<configuration>/net48 -> the connector's build of the same configuration.
            string folder = Path.GetDirectoryName(typeof(RunningConnectorTests).Assembly.Location);
            string connector = Path.GetFullPath(Path.Combine(folder, "..", "..", "..", "..", "..", "LormeVio.Connector.MicroSip.Windows",
                "bin", new DirectoryInfo(folder).Parent.Name, "net10.0-windows", "LormeVio.ConnectorBridge.dll"));
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "\"" + connector + "\" --urls http://127.0.0.1:0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The connector keeps its data under LocalAppData (XDG_DATA_HOME) only when that folder exists.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Directory.CreateDirectory(_dataHome).FullName;
            _connector = Process.Start(start);
            _connector.OutputDataReceived += delegate { };
            _connector.ErrorDataReceived += delegate { };
            _connector.BeginOutputReadLine();
            _connector.BeginErrorReadLine();

            // The plug-in reads the runtime file under this process's LocalAppData.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            for (int wait = 0; wait < 300 && !_connector.HasExited && ActHost.BridgePort() == 6061; wait++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void DialWhileTheLicenceIsBlockedGetsTheConnectors423AndShowsItsMessage()
        {
            Assert.NotEqual(6061, ActHost.BridgePort());
            BridgeDialResult result = new BridgeDialer(PluginConfiguration.Load()).Dial(new PhoneSelectionOption { PhoneNumber = "+49 30 9876543" });
            _host.Start();
            _user.NumberToPick = "+49 30 9876543";
            _host.Application.RunCommand("LormeVio.Contact.Detail");

            Assert.Equal((HttpStatusCode)423, result.StatusCode);
            Assert.StartsWith("Bridge gesperrt: Es ist kein Portal-API-Key hinterlegt.", result.Message);
            Assert.Equal("MessageBox 'LormeVio': " + result.Message, _user.Seen[2]);
        }

        public void Dispose()
        {
            _host.Stop();
            _user.Dispose();
            _host.Dispose();
            if (!_connector.HasExited)
            {
                _connector.Kill();
                _connector.WaitForExit();
            }

            _connector.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
            Directory.Delete(_dataHome, true);
        }
    }
}
