using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Timers;
using GSF;
using GSF.Collections;
using GSF.Communication;
using GSF.Configuration;
using GSF.Diagnostics;
using GSF.Threading;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using static GSF.StringExtensions;

namespace ObleRia
{
    /// <summary>
    /// Represents an action adapter that outputs measurements.
    /// </summary>
    [Description("DraneNix: FR947-EX PMU Controller")]
    public class DraneNixControlAdapter : FacileActionAdapterBase
    {
        // Constants

        ///<summary>
        ///The default value for the <see cref="FramesPerSecond"/> parameter.
        ///</summary>
        public const int DefaultFramesPerSecond = 10;

        /// <summary>
        /// The default value for the <see cref="HeartbeatEnablePSS"/> parameter.
        /// </summary>
        public const bool DefaultHeartbeatEnablePSS = false;

        /// <summary>
        /// The default value for the <see cref="HeartbeatEnableWADC"/> parameter.
        /// </summary>
        public const bool DefaultHeartbeatEnableWADC = true;

        /// <summary>
        /// The default value for the <see cref="HeartbeatInterval"/> parameter.
        /// </summary>
        public const int DefaultHeartbeatInterval = 1;

        /// <summary>
        /// The default value for the <see cref="HeartbeatConnectionString"/> parameter.
        /// </summary>
        public const string DefaultHeartbeatConnectionString = "type=TCP; server=127.0.0.1:4712; idCode=1";

        /// <summary>
        /// The default value for the <see cref="SettingsOutputIDs"/> parameter.
        /// </summary>
        public const string DefaultSettingsOutputIDs = "0,1";

        /// <summary>
        /// The default value for the <see cref="SettingsDelay"/> parameter.
        /// </summary>
        public const int DefaultSettingsDelay = 0;

        /// <summary>
        /// The default value for the <see cref="SettingsValueAdder"/> parameter.
        /// </summary>
        public const double DefaultSettingsValueAdder = 0.0D;

        /// <summary>
        /// The default value for the <see cref="SettingsValueMultiplier"/> parameter.
        /// </summary>
        public const double DefaultSettingsValueMultiplier = 1000.0D;

        /// <summary>
        /// The default value for the <see cref="SettingsValueMinimum"/> parameter.
        /// </summary>
        public const int DefaultSettingsValueMinimum = 4000;

        /// <summary>
        /// The default value for <see cref="SettingsValueMaximum"/> parameter.
        /// </summary>
        public const int DefaultSettingsValueMaximum = 20000;

        /// <summary>
        /// The default value for <see cref="SettingsBaseValue"/> parameter.
        /// </summary>
        public const int DefaultSettingsBaseValue = 12000;

        /// <summary>
        /// The default value for the <see cref="SettingsConnectionString"/> parameter.
        /// </summary>
        public const string DefaultSettingsConnectionString = "type=UDP; server=127.0.0.1:4713; idCode=1";

        // Fields
        private readonly Timer m_continuousHeartbeat;
        private ushort m_heartbeatIDCode;
        private IClient m_heartbeatSocket;
        private long m_lastHeartbeatSendTime;
        private long m_totalHeartbeatsSent;

        private readonly DoubleBufferedQueue<CommandValue> m_settingsValues;
        private readonly MixedSynchronizedOperation m_processMeasurementsOperation;
        private ushort m_settingsIDCode;
        private IClient m_settingsSocket;
        private byte[] m_settingsOutputIDs;
        private long m_lastSettingsSendTime;
        private long m_totalSettingsSent;
        private int m_lastSettingsValue;
        private bool m_disposed;

        // Constructors

        /// <summary>
        /// Creates a new <see cref="DraneNixControlAdapter"/>.
        /// </summary>
        public DraneNixControlAdapter()
        {
            m_continuousHeartbeat = new Timer
            {
                Enabled = false,
                AutoReset = true
            };

            m_continuousHeartbeat.Elapsed += ContinuousHeartbeat_Elapsed;

            m_settingsValues = new DoubleBufferedQueue<CommandValue>();

            m_processMeasurementsOperation = new MixedSynchronizedOperation(ProcessMeasurements, ex =>
                OnProcessException(MessageLevel.Warning, ex));
        }

        // Properties

        /// <summary>
        /// Gets or sets the number of frames per second expected by the adapter.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the number of frames per second expected by the adapter.")]
        [DefaultValue(DefaultFramesPerSecond)]
        public new int FramesPerSecond
        {
            get => base.FramesPerSecond;
            set => base.FramesPerSecond = value;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public override IMeasurement[] OutputMeasurements
        {
            get => base.OutputMeasurements;
            set => base.OutputMeasurements = value;
        }

        /// <summary>
        /// Gets or sets flag that determines if the heartbeat PSS (0xAA) is enabled.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines flag that determines if the heartbeat PSS (0xAA) is enabled.")]
        [DefaultValue(DefaultHeartbeatEnablePSS)]
        public bool HeartbeatEnablePSS
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets flag that determines if the heartbeat WADC (0x55) is enabled.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines flag that determines if the heartbeat WADC (0x55) is enabled.")]
        [DefaultValue(DefaultHeartbeatEnableWADC)]
        public bool HeartbeatEnableWADC
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets heartbeat rate, in beats per second.
        /// Set to zero to disable continuous heartbeat.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines heartbeat rate, in beats per second. Set to zero to disable continuous heartbeat.")]
        [DefaultValue(DefaultHeartbeatInterval)]
        public int HeartbeatInterval
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the connection string to DraneNix device used for heartbeats.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the connection string to DraneNix device used for heartbeats.")]
        [DefaultValue(DefaultHeartbeatConnectionString)]
        public string HeartbeatConnectionString
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DAC output IDs for current output frame.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the DAC output IDs for current output frame.")]
        [DefaultValue(DefaultSettingsOutputIDs)]
        public string SettingsOutputIDs
        {
            get => m_settingsOutputIDs.ToDelimitedString(',');
            set
            {
                List<byte> outputIDs = new List<byte>();
                outputIDs.LoadDelimitedString(value, ',', id => byte.TryParse(id, out byte n) ? n : (byte)0);

                // Duplicates are removed and the IDs sorted ascending, so "3,1,1" becomes 1,3. Any
                // entry that doesn't parse as a byte becomes 0, so "3,x" becomes 0,3.
                m_settingsOutputIDs = new HashSet<byte>(outputIDs).OrderBy(id => id).ToArray();
            }
        }

        /// <summary>
        /// Gets or sets the DAC delay time [ms] [0-MaxDelay] [Default: 0].
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the DAC delay time [ms] [0-MaxDelay] [Default: 0].")]
        [DefaultValue(DefaultSettingsDelay)]
        public int SettingsDelay
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DAC value adder.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the DAC value adder.")]
        [DefaultValue(DefaultSettingsValueAdder)]
        public double SettingsValueAdder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DAC value multiplier.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the DAC value multiplier.")]
        [DefaultValue(DefaultSettingsValueMultiplier)]
        public double SettingsValueMultiplier
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DAC value minimum. Defaults to 4000.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the DAC value minimum. Defaults to zero.")]
        [DefaultValue(DefaultSettingsValueMinimum)]
        public int SettingsValueMinimum
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DAC value maximum. Defaults to 20,000.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the DAC value maximum. Defaults to 20,000.")]
        [DefaultValue(DefaultSettingsValueMaximum)]
        public int SettingsValueMaximum
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the DAC value base, sent on data drops. Defaults to 12,000.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the DAC value base, sent on data drops. Defaults to 12,000.")]
        [DefaultValue(DefaultSettingsBaseValue)]
        public int SettingsBaseValue
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the connection string to DraneNix device used for settings.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Defines the connection string to DraneNix device used for settings.")]
        [DefaultValue(DefaultSettingsConnectionString)]
        public string SettingsConnectionString
        {
            get;
            set;
        }

        /// <summary>
        /// Gets flag that determines if this <see cref="DraneNixControlAdapter"/> supports temporal processing.
        /// </summary>
        public override bool SupportsTemporalProcessing => false;

        /// <summary>
        /// Returns the detailed status of this <see cref="DraneNixControlAdapter"/>.
        /// </summary>
        public override string Status
        {
            get
            {
                StringBuilder status = new StringBuilder();

                status.AppendLine("---- Configuration ----");
                status.AppendLine();
                status.AppendLine($"      Heartbeat Enable PSS: {HeartbeatEnablePSS}");
                status.AppendLine($"     Heartbeat Enable WADC: {HeartbeatEnableWADC}");
                status.AppendLine($"        Heartbeat Interval: {HeartbeatInterval:N0} beats per second");
                status.AppendLine($"      Heartbeat Connection: {HeartbeatConnectionString}");
                status.AppendLine($"       Settings Output IDs: {SettingsOutputIDs}");
                status.AppendLine($"            Settings Delay: {SettingsDelay:N0} ms");
                status.AppendLine($"      Settings Value Adder: {SettingsValueAdder:N3}");
                status.AppendLine($" Settings Value Multiplier: {SettingsValueMultiplier:N3}");
                status.AppendLine($"    Settings Value Minimum: {SettingsValueMinimum:N0}");
                status.AppendLine($"    Settings Value Maximum: {SettingsValueMaximum:N0}");
                status.AppendLine($"       Settings Base Value: {SettingsBaseValue:N0}");
                status.AppendLine($"       Settings Connection: {SettingsConnectionString}");
                status.AppendLine();
                status.AppendLine("---- Current State ----");
                status.AppendLine();
                // Zero ticks means nothing has been sent yet; otherwise the value is shown as UTC.
                status.AppendLine($"       Heartbeat Last Send: {(m_lastHeartbeatSendTime > 0L ? new DateTime(m_lastHeartbeatSendTime, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss.fff") : "Not sent")}");
                status.AppendLine($"     Heartbeat Total Sends: {m_totalHeartbeatsSent:N0}");
                status.AppendLine($"        Settings Last Send: {(m_lastSettingsSendTime > 0L ? new DateTime(m_lastSettingsSendTime, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss.fff") : "Not sent")}");
                status.AppendLine($"      Settings Total Sends: {m_totalSettingsSent:N0}");
                status.AppendLine($"       Settings Last Value: {m_lastSettingsValue:N0}");
                status.AppendLine();
                status.AppendLine("---- Adapter Status ----");
                status.AppendLine();
                status.Append(base.Status);

                return status.ToString();
            }
        }

        // Methods

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="DraneNixControlAdapter"/> object and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops. Base disposal still runs exactly once
            // through the finally block.
            if (m_disposed)
                return;

            try
            {
                // Sockets and the timer are released only on an explicit dispose; finalization
                // skips them.
                if (!disposing)
                    return;

                CloseSocket(m_heartbeatSocket);
                m_heartbeatSocket = null;

                CloseSocket(m_settingsSocket);
                m_settingsSocket = null;

                m_continuousHeartbeat.Dispose();
            }
            finally
            {
                m_disposed = true;          // Prevent duplicate dispose.
                base.Dispose(disposing);    // Call base class Dispose().
            }
        }

        /// <summary>
        /// Initializes <see cref="DraneNixControlAdapter"/>.
        /// </summary>
        public override void Initialize()
        {
            ConnectionStringParser<ConnectionStringParameterAttribute> parser = new ConnectionStringParser<ConnectionStringParameterAttribute>();
            // Connection string values are applied to the properties before base initialization.
            parser.ParseConnectionString(ConnectionString, this);

            base.Initialize();

            // Exactly one input is required, because QueueMeasurementsForProcessing filters on
            // InputMeasurementKeys[0].
            if (InputMeasurementKeys.Length != 1)
                throw new InvalidOperationException($"{nameof(DraneNixControlAdapter)} expects one input measurement " +
                    "representing the COMMAND value output from the WADC adapter.");

            (IClient, ushort) socketAndIdCode;

            // With heartbeats disabled, no heartbeat socket is opened and the field stays unset.
            if (HeartbeatInterval > 0)
            {
                socketAndIdCode = EstablishSocket(HeartbeatConnectionString, "Heartbeat");
                m_heartbeatSocket = socketAndIdCode.Item1;
                m_heartbeatIDCode = socketAndIdCode.Item2;
            }

            // The settings socket is always opened, because current output frames go through it.
            socketAndIdCode = EstablishSocket(SettingsConnectionString, "Settings");
            m_settingsSocket = socketAndIdCode.Item1;
            m_settingsIDCode = socketAndIdCode.Item2;
        }

        /// <summary>
        /// Starts the <see cref="DraneNixControlAdapter"/> or restarts it if it is already running.
        /// </summary>
        public override void Start()
        {
            base.Start();

            if (HeartbeatInterval < 1)
                return;

            // The timer interval is in milliseconds: 1000 divided by beats per second, so 1 gives
            // 1000 ms and 4 gives 250 ms. Integer rates that don't divide 1000 give fractional
            // intervals, e.g. 3 gives about 333.3 ms.
            m_continuousHeartbeat.Interval = 1000.0D / HeartbeatInterval;
            m_continuousHeartbeat.Start();
        }

        /// <summary>
        /// Stops the <see cref="DraneNixControlAdapter"/>.
        /// </summary>
        public override void Stop()
        {
            base.Stop();

            // Queued command values are discarded on stop, so a later start won't send stale
            // output levels.
            m_settingsValues.Clear();

            // Uses the same condition as Start, so the timer is stopped only when Start could have
            // started it.
            if (HeartbeatInterval < 1)
                return;

            m_continuousHeartbeat.Stop();
        }

        private (IClient, ushort) EstablishSocket(string connectionString, string name)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException($"Please provide a valid {name} connection string.");

            // Keys are matched case-insensitively, e.g. "Type" or "IDCODE".
            Dictionary<string, string> settings = connectionString.ParseKeyValuePairs(';', '=', '{', '}', true);
            string setting;

            // A missing type falls back to TCP with a warning. Any other type besides TCP or UDP
            // is rejected.
            if (!settings.TryGetValue("type", out string connectionType))
            {
                connectionType = "TCP";
                OnStatusMessage(MessageLevel.Warning, $"No \"type\" key specified in {name} connection string, \"TCP\" assumed.");
            }
            else
            {
                connectionType = connectionType.ToUpperInvariant();

                if (connectionType != "TCP" && connectionType != "UDP")
                    throw new InvalidOperationException($"Please provide a valid {name} connection string with a \"type\" key of \"TCP\" or \"UDP\".");
            }

            if (!settings.TryGetValue("server", out setting))
                throw new InvalidOperationException($"Please provide a valid {name} connection string with a \"server\" key.");

            setting = setting.Trim();

            // The host must not contain ':', so an IPv6 literal like "::1" fails the two-part
            // check.
            string[] server = setting.Split(':');

            if (server.Length != 2)
                throw new InvalidOperationException($"Please provide a valid {name} connection string with a \"server\" key in the form of \"host:port\".");

            // The port is only validated here. The original setting string is passed on to the
            // client unchanged.
            if (!ushort.TryParse(server[1], out _))
                throw new InvalidOperationException($"Invalid port number: please provide a valid \"server\" key in the form of \"host:port\" for the {name} connection string. Valid ports: [0-65535].");

            if (!settings.TryGetValue("idCode", out string idCode))
                throw new InvalidOperationException($"Please provide a valid {name} connection string with an \"idCode\" key.");

            if (!ushort.TryParse(idCode, out ushort pmuIDCode))
                throw new InvalidOperationException($"Invalid ID code: please provide a valid numeric \"idCode\" key for the {name} connection string. Valid ID codes: [0-65535].");

            OnStatusMessage(MessageLevel.Info, $"Setting up {name.ToLowerInvariant()} socket connection...");

            // UDP connections get an extra "port=-1" setting; TCP connections pass only protocol
            // and server.
            IClient socket = ClientBase.Create($"protocol={connectionType}; server={setting}{(connectionType == "UDP" ? "; port=-1" : "")}");

            socket.ConnectionAttempt += Socket_ConnectionAttempt;
            socket.ConnectionEstablished += Socket_ConnectionEstablished;
            socket.ConnectionTerminated += Socket_ConnectionTerminated;
            socket.ConnectionException += Socket_ConnectionException;
            socket.UnhandledUserException += Socket_UnhandledUserException;
            // Only one connection attempt is made per connect call.
            socket.MaxConnectionAttempts = 1;

            // The settings category is set to the socket name ("Heartbeat" or "Settings") so the
            // two clients keep separate configuration.
            if (socket is TcpClient tcpClient)
                tcpClient.SettingsCategory = name;
            else if (socket is UdpClient udpClient)
                udpClient.SettingsCategory = name;

            // Connection is asynchronous; Initialize returns before the socket is connected, and
            // sends issued before then depend on the client's state.
            socket.ConnectAsync();

            return (socket, pmuIDCode);
        }

        void CloseSocket(IClient socket)
        {
            if (socket is null)
                return;

            OnStatusMessage(MessageLevel.Info, $"Closing {socket.Name?.ToLowerInvariant() ?? "PMU"} socket connection");

            // Handlers are detached only after disposal, so events raised while closing still
            // reach this adapter's status messages.
            socket.Dispose();
            socket.ConnectionAttempt -= Socket_ConnectionAttempt;
            socket.ConnectionEstablished -= Socket_ConnectionEstablished;
            socket.ConnectionTerminated -= Socket_ConnectionTerminated;
            socket.ConnectionException -= Socket_ConnectionException;
            socket.UnhandledUserException -= Socket_UnhandledUserException;
        }

        /// <summary>
        /// Queues a collection of measurements for processing.
        /// </summary>
        /// <param name="measurements">Measurements to queue for processing.</param>
        public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
        {
            // Only the single configured input key is used; other measurements routed here are
            // dropped. The query is lazy and is evaluated when the queue enumerates it.
            IEnumerable<CommandValue> commandValues = measurements
                .Where(m => m.Key == InputMeasurementKeys[0])
                .Select(m => new CommandValue((int)(m.AdjustedValue * SettingsValueMultiplier + SettingsValueAdder), m.Timestamp));

            m_settingsValues.Enqueue(commandValues);
            // Runs the send loop on its own thread so queuing never blocks on socket sends.
            // Repeated calls while a run is active collapse into one pending run.
            m_processMeasurementsOperation.RunOnceAsync();
        }

        /// <summary>
        /// Sends FR947-EX PMU current output frame, converting point value to a DAC value suitable for FR947-EX
        /// </summary>
        /// <param name="value">DAC value used to generate current output frame.</param>
        [AdapterCommand("Sends FR947-EX PMU current output frame with specified DAC value.",
            "Administrator"
        )]
        public void SendCurrentOutputFrame(int value)
        {
            // Same range rule as the queued path, so an operator command can't send a value the
            // automatic path would reject.
            if (value < SettingsValueMinimum || value > SettingsValueMaximum)
                throw new ArgumentOutOfRangeException(nameof(value), $"DAC value must be between {SettingsValueMinimum} and {SettingsValueMaximum}.");

            ControlFrame frame = new ControlFrame(m_settingsIDCode);
            byte[] buffer = frame.GenerateCurrentOutputFrame(m_settingsOutputIDs, value, SettingsDelay);

            m_settingsSocket.SendAsync(buffer, 0, buffer.Length);

            // Counters and last value are updated once the send is queued, not after it completes.
            m_lastSettingsSendTime = DateTime.UtcNow.Ticks;
            m_totalSettingsSent++;
            m_lastSettingsValue = value;
        }

        /// <summary>
        /// Sends FR947-EX PMU heartbeat message.
        /// </summary>
        [AdapterCommand("Sends FR947-EX PMU heartbeat message.",
            "Administrator"
        )]
        public void SendHeartbeatMessage()
        {
            // A heartbeat interval of zero opens no heartbeat socket, so there is nothing to send on.
            if (m_heartbeatSocket is null)
                throw new InvalidOperationException($"No heartbeat socket is open: heartbeats are disabled when {nameof(HeartbeatInterval)} is zero.");

            ControlFrame frame = new ControlFrame(m_heartbeatIDCode);
            byte[] buffer = frame.GenerateHeartbeatMessage(HeartbeatEnablePSS, HeartbeatEnableWADC);

            m_heartbeatSocket.SendAsync(buffer, 0, buffer.Length);

            m_lastHeartbeatSendTime = DateTime.UtcNow.Ticks;
            m_totalHeartbeatsSent++;
        }

        /// <summary>
        /// Sets PSS enabled state in heartbeat messages.
        /// </summary>
        [AdapterCommand("Sets PSS enabled state in heartbeat messages.",
            "Administrator"
        )]
        public void SetPSSEnabledState(bool enable, bool persist)
        {
            // The in-memory flag changes first, so the next heartbeat uses it even if persisting
            // fails.
            HeartbeatEnablePSS = enable;

            // Persist updates if requested
            if (persist)
            {
                // When persist is true, the value is also written to the adapter's stored
                // connection string so it survives a reload.
                UpdateSettings(nameof(HeartbeatEnablePSS), enable);
            }
        }

        /// <summary>
        /// Gets PSS enabled state of PSS in heartbeat messages.
        /// </summary>
        [AdapterCommand("Gets PSS enabled state of PSS in heartbeat messages.",
            "Administrator, Editor, Viewer"
        )]
        public bool GetPSSEnabledState()
        {
            return HeartbeatEnablePSS;
        }

        /// <summary>
        /// Sets WADC enabled state in heartbeat messages.
        /// </summary>
        [AdapterCommand("Sets WADC enabled state in heartbeat messages.",
            "Administrator"
        )]
        public void SetWADCEnabledState(bool enable, bool persist)
        {
            HeartbeatEnableWADC = enable;

            // Persist updates if requested
            if (persist)
            {
                UpdateSettings(nameof(HeartbeatEnableWADC), enable);
            }
        }

        /// <summary>
        /// Gets the WADC enabled state in heartbeat messages.
        /// </summary>
        [AdapterCommand("Gets the WADC enabled state in heartbeat messages.",
            "Administrator, Editor, Viewer"
        )]
        public bool GetWADCEnabledState()
        {
            return HeartbeatEnableWADC;
        }

        /// <summary>
        /// Persists updated calculation settings to configuration.
        /// </summary>
        private void UpdateSettings(string setting, bool value)
        {
            try
            {
                // "systemSettings" names the configuration category used to open the database
                // connection.
                using (var connection = new GSF.Data.AdoDataConnection("systemSettings"))
                {
                    var actionAdapterTable = new GSF.Data.Model.TableOperations<Model.CustomActionAdapter>(connection);
                    var record = actionAdapterTable.QueryRecordWhere("AdapterName = {0}", Name) 
                        ?? throw new InvalidOperationException($"CustomActionAdapter \"{Name}\" not found in the database.");

                    // The stored connection string is parsed, the single key is replaced or added,
                    // and the string is rejoined. Other keys are kept, though their original order
                    // and formatting may change.
                    Dictionary<string, string> settings = record.ConnectionString.ParseKeyValuePairs(';', '=', '{', '}', true);

                    settings[setting] = value.ToString();
                    record.ConnectionString = settings.JoinKeyValuePairs(';', '=', '{', '}');
                    actionAdapterTable.UpdateRecord(record);

                    OnStatusMessage(MessageLevel.Warning, $"Updated \"{setting}\" to \"{value}\" for \"{Name}\" - value persisted to database.");
                }
            }
            catch (Exception ex)
            {
                // Persistence errors are reported rather than thrown, so the admin command itself
                // still succeeds.
                OnProcessException(MessageLevel.Error, new InvalidOperationException($"Failed to persist \"{setting}\" to \"{value}\" for \"{Name}\" to database: {ex.Message}", ex));
            }
        }

        private void ProcessMeasurements()
        {
            // If the queue reports more items after this dequeue, another run is scheduled so
            // later values are drained in turn.
            if(m_settingsValues.TryDequeue(out IList<CommandValue> measurements) > 0)
                m_processMeasurementsOperation.RunOnceAsync();

            // An empty batch, or no pending run, sets the operation back to idle execution mode.
            if (measurements.Count > 0)
                ProcessMeasurements(measurements);
            else
                m_processMeasurementsOperation.AsynchronousExecutionMode = AsynchronousExecutionMode.Idle;

            if (!m_processMeasurementsOperation.IsPending)
                m_processMeasurementsOperation.AsynchronousExecutionMode = AsynchronousExecutionMode.Idle;
        }

        private void ProcessMeasurements(IList<CommandValue> measurements)
        {
            // Values are sent in arrival order. An out-of-range value throws, which skips the rest
            // of this batch; the exception reaches OnProcessException as a warning.
            foreach (CommandValue measurement in measurements)
                SendCurrentOutputFrame(measurement);
        }

        private void SendCurrentOutputFrame(CommandValue command)
        {
            int value = command.Value;

            // Range check uses the configured minimum and maximum, 4000 to 20000 by default, after
            // scaling and offset have been applied.
            if (value < SettingsValueMinimum || value > SettingsValueMaximum)
                throw new ArgumentOutOfRangeException(nameof(value), $"DAC value must be between {SettingsValueMinimum} and {SettingsValueMaximum}.");

            // A new frame is built per send so each one carries the current UTC timestamp.
            ControlFrame frame = new ControlFrame(m_settingsIDCode);
            byte[] buffer = frame.GenerateCurrentOutputFrame(m_settingsOutputIDs, value, SettingsDelay);

            m_settingsSocket.SendAsync(buffer, 0, buffer.Length);

            m_lastSettingsSendTime = DateTime.UtcNow.Ticks;
            m_totalSettingsSent++;
            m_lastSettingsValue = value;
        }

        /// <summary>
        /// Timer callbacks run on a thread pool thread, which can be concurrent with command-value
        /// sends on the settings socket.
        /// </summary>
        private void ContinuousHeartbeat_Elapsed(object sender, ElapsedEventArgs e) => SendHeartbeatMessage();

        private void Socket_ConnectionAttempt(object sender, EventArgs e)
        {
            string name = (sender as IClient)?.Name?.ToLowerInvariant() ?? "PMU";
            string dataSource = (sender as IClient)?.ServerUri ?? "URI";

            OnStatusMessage(MessageLevel.Info, $"Attempting {name} connection to \"{dataSource}\"...");
        }

        private void Socket_ConnectionEstablished(object sender, EventArgs e)
        {
            string name = (sender as IClient)?.Name ?? "PMU";
            OnStatusMessage(MessageLevel.Info, $"{name} connection established");
        }

        private void Socket_ConnectionTerminated(object sender, EventArgs e)
        {
            string name = (sender as IClient)?.Name ?? "PMU";
            OnStatusMessage(MessageLevel.Warning, $"{name} connection terminated");
        }

        private void Socket_ConnectionException(object sender, EventArgs<Exception> e)
        {
            string name = (sender as IClient)?.Name ?? "PMU";
            OnStatusMessage(MessageLevel.Warning, $"{name} connection exception: {e.Argument.Message}");
        }

        private void Socket_UnhandledUserException(object sender, EventArgs<Exception> e)
        {
            string name = (sender as IClient)?.Name ?? "PMU";
            OnStatusMessage(MessageLevel.Warning, $"{name} connection unhandled user exception: {e.Argument.Message}");
        }

        /// <summary>
        /// Returns a filtered status message.
        /// </summary>
        /// <param name="maxLength">Maximum number of available characters from the <see cref="FacileActionAdapterBase.Status"/> that can be used to generate a short status message.</param>
        /// <returns>Filtered status message.</returns>
        public override string GetShortStatus(int maxLength)
        {
            // Only settings send state is included; maxLength is not applied.
            StringBuilder builder = new StringBuilder();

            builder.AppendLine($"        Settings Last Send: {(m_lastSettingsSendTime > 0L ? new DateTime(m_lastSettingsSendTime, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss.fff") : "Not sent")}");
            builder.AppendLine($"      Settings Total Sends: {m_totalSettingsSent:N0}");
            builder.AppendLine($"       Settings Last Value: {m_lastSettingsValue:N0}");

            return builder.ToString();
        }

        /// <summary>
        /// Holds a command value that has already been scaled and offset, plus its source
        /// timestamp. Only Value is used when sending.
        /// </summary>
        public class CommandValue
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="CommandValue"/> class.
            /// </summary>
            /// <param name="value">The value of the command.</param>
            /// <param name="timestamp">The timestamp of the command.</param>
            public CommandValue(int value, Ticks timestamp)
            {
                Value = value;
                TimeStamp = timestamp;
            }

            /// <summary>
            /// Gets or sets the timestamp of the command.
            /// </summary>
            public Ticks TimeStamp { get; set; }

            /// <summary>
            /// Gets or sets the value of the command.
            /// </summary>
            public int Value { get; set; }
        }
    }
}
