using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GSF;
using GSF.Data;
using GSF.Data.Model;
using GSF.TimeSeries;
using ObleRia.Model;
using Xunit;

namespace ObleRia.Tests
{
    /// <summary>
    /// The adapter as the host runs it, against a TCP heartbeat peer, a UDP settings peer
    /// and a SQLite configuration database made from the shipped schema.
    /// </summary>
    public sealed class DraneNixControlAdapterTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back from the endpoint.
        /// </summary>
        private readonly TcpListener m_heartbeatPeer = new TcpListener(IPAddress.Loopback, 0);
        private readonly UdpClient m_settingsPeer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly ConcurrentQueue<string> m_messages = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<Exception> m_exceptions = new ConcurrentQueue<Exception>();
        private DraneNixControlAdapter m_adapter;

        public DraneNixControlAdapterTests()
        {
            // The invariant culture makes number formatting predictable, as in "15,000" in the
            // short status.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            m_heartbeatPeer.Start();
            // A datagram that never comes fails the test after ten seconds instead of hanging it.
            m_settingsPeer.Client.ReceiveTimeout = 10000;
        }

        private int HeartbeatPort => ((IPEndPoint)m_heartbeatPeer.LocalEndpoint).Port;

        /// <summary>
        /// Braces nest each socket's own settings. The idCodes 7 and 9 are what Decode checks in
        /// every frame.
        /// </summary>
        private string PeersConnectionString => $"inputMeasurementKeys=PPA:1; heartbeatConnectionString={{type=TCP; server=127.0.0.1:{HeartbeatPort}; idCode=7}}; " +
            $"settingsConnectionString={{type=UDP; server=127.0.0.1:{((IPEndPoint)m_settingsPeer.Client.LocalEndPoint).Port}; idCode=9}}; ";

        public void Dispose()
        {
            // Null when a test failed before creating an adapter.
            m_adapter?.Dispose();
            m_heartbeatPeer.Stop();
            m_settingsPeer.Dispose();
        }

        [Fact]
        public void StartSendsHeartbeatsAtTheSetRate()
        {
            Initialize("heartbeatInterval=10").Start();
            using Socket peer = AcceptHeartbeatPeer();
            Stopwatch watch = Stopwatch.StartNew();

            for (int i = 0; i < 5; i++)
                Assert.Equal("00-03-00-55", ReadHeartbeat(peer));

            // Five beats at 10 a second take half a second; at one a second they would take five.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 3000);
        }

        /// <summary>
        /// In order: two input keys, none, unknown type, no server, no port, port above 65535, no
        /// idCode, non-numeric idCode.
        /// </summary>
        [Theory]
        [InlineData("inputMeasurementKeys={PPA:1;PPA:2}")]
        [InlineData("inputMeasurementKeys=")]
        [InlineData("heartbeatConnectionString={type=HTTP; server=127.0.0.1:4712; idCode=1}")]
        [InlineData("heartbeatConnectionString={type=TCP; idCode=1}")]
        [InlineData("heartbeatConnectionString={type=TCP; server=127.0.0.1; idCode=1}")]
        [InlineData("heartbeatConnectionString={type=TCP; server=127.0.0.1:65536; idCode=1}")]
        [InlineData("settingsConnectionString={type=UDP; server=127.0.0.1:4713}")]
        [InlineData("settingsConnectionString={type=UDP; server=127.0.0.1:4713; idCode=PMU}")]
        public void InitializeRejectsBadSettings(string settings)
        {
            Assert.Throws<InvalidOperationException>(() => Initialize(settings));
        }

        [Fact]
        public void HeartbeatCommandSendsOverTcpWhenTypeIsMissing()
        {
            // With no type the heartbeat still goes over TCP, and the default is reported as a
            // status message.
            Initialize($"heartbeatConnectionString={{server=127.0.0.1:{HeartbeatPort}; idCode=7}}").SendHeartbeatMessage();
            using Socket peer = AcceptHeartbeatPeer();

            Assert.Equal("00-03-00-55", ReadHeartbeat(peer));
            Assert.Contains(m_messages, message => message.Contains("No \"type\" key"));
        }

        [Fact]
        public void ZeroHeartbeatIntervalOpensNoHeartbeatSocket()
        {
            Initialize("heartbeatInterval=0").Start();
            m_adapter.SendCurrentOutputFrame(12000);
            // The settings socket still works without heartbeats.
            ReadSettings();
            Assert.Throws<InvalidOperationException>(() => m_adapter.SendHeartbeatMessage());
            // Gives any connection attempt time to show up as pending.
            Thread.Sleep(300);

            Assert.False(m_heartbeatPeer.Pending());
        }

        [Fact]
        public void MeasurementsOfTheInputKeyAreScaledRangeCheckedAndSentToEachOutputID()
        {
            // IDs 3,1,1 come out once each and ascending (01 then 03). 6 × 2000 + 500 = 12500 =
            // 0x30D4, and the delay 20 = 0x14.
            DraneNixControlAdapter adapter = Initialize("settingsOutputIDs=3,1,1; settingsValueMultiplier=2000; settingsValueAdder=500; settingsDelay=20");
            adapter.Start();
            MeasurementKey key = adapter.InputMeasurementKeys[0];

            // The PPA:2 value is not sent; had it been, the next frame would carry 14500.
            adapter.QueueMeasurementsForProcessing(new[] { new Measurement { Key = key, Value = 6 }, new Measurement { Key = MeasurementKey.Parse("PPA:2"), Value = 7 } });
            Assert.Equal("00-01-02-01-00-00-30-D4-00-00-00-14-03-00-00-30-D4-00-00-00-14", ReadSettings());

            // 1 scales to 2500, under the minimum: reported, not sent, so the next frame carries 20000.
            adapter.QueueMeasurementsForProcessing(new[] { new Measurement { Key = key, Value = 1 } });
            // Waiting for the report keeps the rejected value from racing the next one.
            Assert.True(SpinWait.SpinUntil(() => !m_exceptions.IsEmpty, 10000));
            adapter.QueueMeasurementsForProcessing(new[] { new Measurement { Key = key, Value = 9.75 } });

            // 9.75 × 2000 + 500 = 20000 = 0x4E20, the inclusive maximum (20001 is rejected
            // elsewhere).
            Assert.Equal("00-01-02-01-00-00-4E-20-00-00-00-14-03-00-00-4E-20-00-00-00-14", ReadSettings());
            Assert.IsType<ArgumentOutOfRangeException>(Assert.Single(m_exceptions));
        }

        [Fact]
        public void CurrentOutputCommandSendsInRangeValuesAndStatusCountsThem()
        {
            // Defaults: IDs 0 and 1, delay 0. The command works without Start.
            DraneNixControlAdapter adapter = Initialize("");

            Assert.Throws<ArgumentOutOfRangeException>(() => adapter.SendCurrentOutputFrame(20001));
            adapter.SendCurrentOutputFrame(15000);

            Assert.Equal("00-01-02-00-00-00-3A-98-00-00-00-00-01-00-00-3A-98-00-00-00-00", ReadSettings());
            Assert.Contains("Settings Total Sends: 1", adapter.Status);
            Assert.Contains("Heartbeat Total Sends: 0", adapter.Status);
            Assert.Contains("Settings Last Value: 15,000", adapter.GetShortStatus(80));
            Assert.DoesNotContain("Not sent", adapter.GetShortStatus(80));
        }

        [Fact]
        public void EnabledStatesGoIntoHeartbeatsAndPersistIntoTheAdaptersRow()
        {
            DraneNixControlAdapter adapter = Initialize("");
            // A row under the adapter's own name is needed for the state to persist.
            CreateDatabase(adapter.Name, adapter.ConnectionString);

            adapter.SetPSSEnabledState(true, true);
            adapter.SetWADCEnabledState(false, true);
            adapter.SendHeartbeatMessage();
            using Socket peer = AcceptHeartbeatPeer();

            // AA marks PSS enabled; the 00 after it is WADC disabled.
            Assert.Equal("00-03-AA-00", ReadHeartbeat(peer));
            Assert.True(adapter.GetPSSEnabledState());
            Assert.False(adapter.GetWADCEnabledState());

            // Compared as key/value pairs, so order and spacing in the stored string don't matter.
            Dictionary<string, string> expected = adapter.ConnectionString.ParseKeyValuePairs(';', '=', '{', '}', true);
            expected["HeartbeatEnablePSS"] = "True";
            expected["HeartbeatEnableWADC"] = "False";

            using AdoDataConnection connection = new AdoDataConnection("systemSettings");
            CustomActionAdapter record = new TableOperations<CustomActionAdapter>(connection).QueryRecordWhere("AdapterName = {0}", adapter.Name);
            Assert.Equal(expected, record.ConnectionString.ParseKeyValuePairs(';', '=', '{', '}', true));
            Assert.Empty(m_exceptions);
        }

        [Fact]
        public void PersistingWithoutARowIsReportedNotThrown()
        {
            DraneNixControlAdapter adapter = Initialize("");
            CreateDatabase("OTHER", adapter.ConnectionString);

            adapter.SetPSSEnabledState(true, true);

            // The state still changes in memory when the row is missing.
            Assert.True(adapter.GetPSSEnabledState());
            Assert.Contains("not found", Assert.Single(m_exceptions).Message);
        }

        [Fact]
        public void StopEndsHeartbeatsAndDisposeClosesTheSockets()
        {
            DraneNixControlAdapter adapter = Initialize("heartbeatInterval=10");
            adapter.Start();
            using Socket peer = AcceptHeartbeatPeer();
            ReadHeartbeat(peer);

            adapter.Stop();
            // Beats already in flight are waited for and drained; none may come after that.
            Thread.Sleep(300);
            while (peer.Available > 0)
                peer.Receive(new byte[peer.Available]);

            Thread.Sleep(500);
            Assert.Equal(0, peer.Available);

            adapter.Dispose();
            // Receive returns 0 once the adapter has closed the connection.
            Assert.Equal(0, peer.Receive(new byte[22]));
            Assert.Contains(m_messages, message => message.Contains("Closing settings socket"));
        }

        [Fact]
        public void ExampleHostRunsTheAdapterOfItsDatabaseRowOnTheLinesRead()
        {
            // Recreated with a row, so the host finds the file and does not seed it.
            File.Delete("ObleRia.db");
            CreateDatabase("HOST", PeersConnectionString, "ObleRia.db");
            StringWriter output = new StringWriter();
            // Console redirection affects the whole process.
            Console.SetOut(output);

            using AnonymousPipeServerStream input = new AnonymousPipeServerStream(PipeDirection.Out);
            // The host's ReadLine blocks on the pipe. Disposing the writer below ends its input.
            Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle)));
            Thread host = new Thread(() => Example.Program.Main(new[] { "HOST" }));
            host.Start();

            using (StreamWriter lines = new StreamWriter(input) { AutoFlush = true })
            {
                lines.WriteLine("12.5");
                // 12.5 arrives as 12500 (0x30D4) at the default IDs 0 and 1.
                Assert.Equal("00-01-02-00-00-00-30-D4-00-00-00-00-01-00-00-30-D4-00-00-00-00", ReadSettings());
                // The second argument false leaves the row alone. GetPSSEnabledState then prints
                // "True".
                lines.Write("SetPSSEnabledState true false\nGetPSSEnabledState\nstatus\n");
            }

            Assert.True(host.Join(10000));
            Assert.Contains("True", output.ToString().Split('\n'));
            Assert.Contains("Heartbeat Enable PSS: True", output.ToString());
        }

        /// <summary>
        /// Creates and initializes the adapter as the host does, its connection string pointing at the peers;
        /// <paramref name="settings"/> come last and so override.
        /// </summary>
        private DraneNixControlAdapter Initialize(string settings)
        {
            // Settings are appended after the peers' settings, so they override them.
            m_adapter = new DraneNixControlAdapter { Name = "DRANENIX!CONTROL", ConnectionString = PeersConnectionString + settings };

            m_adapter.StatusMessage += (_, e) => m_messages.Enqueue(e.Argument);
            m_adapter.ProcessException += (_, e) => m_exceptions.Enqueue(e.Argument);
            m_adapter.Initialize();

            return m_adapter;
        }

        private static void CreateDatabase(string adapterName, string connectionString, string database = null)
        {
            // Each call without a file name gets a fresh temporary database.
            Environment.SetEnvironmentVariable("systemSettings", $"Data Source={database ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}");

            using AdoDataConnection connection = new AdoDataConnection("systemSettings");
            connection.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Model", "CustomActionAdapter.sql")));
            connection.ExecuteNonQuery("INSERT INTO CustomActionAdapter(AdapterName, ConnectionString) VALUES({0}, {1})", adapterName, connectionString);
        }

        private Socket AcceptHeartbeatPeer()
        {
            // The adapter connects as it sends, so the connection waits in the backlog until
            // accepted.
            Task<Socket> accept = m_heartbeatPeer.AcceptSocketAsync();
            Assert.True(accept.Wait(10000));
            accept.Result.ReceiveTimeout = 10000;

            return accept.Result;
        }

        private static string ReadHeartbeat(Socket peer)
        {
            byte[] frame = new byte[22];

            // TCP may split the 22-byte frame. A read of 0 means the connection closed and fails
            // the test.
            for (int read = 0, count; read < frame.Length; read += count)
                Assert.NotEqual(0, count = peer.Receive(frame, read, frame.Length - read, SocketFlags.None));

            return Decode(frame, 7);
        }

        private string ReadSettings()
        {
            IPEndPoint sender = null;

            return Decode(m_settingsPeer.Receive(ref sender), 9);
        }

        /// <summary>
        /// Checks the command frame's header and returns its extended data.
        /// </summary>
        private static string Decode(byte[] frame, byte idCode)
        {
            // Header: AA 41, total length big-endian, then the idCode in two bytes.
            Assert.Equal(new byte[] { 0xAA, 0x41, (byte)(frame.Length >> 8), (byte)frame.Length, 0, idCode }, frame[..6]);
            Assert.Equal(new byte[] { 0, 8 }, frame[14..16]);

            // Extended data runs from byte 16 up to the 2-byte CRC, so it is length − 18 bytes
            // long.
            return BitConverter.ToString(frame, 16, frame.Length - 18);
        }
    }
}
