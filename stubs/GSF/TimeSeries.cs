// Stand-in for the GSF library (not served by any registry): only the members that the adapter,
// the example host and the tests call, written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using GSF.Diagnostics;

namespace GSF.TimeSeries
{
    /// <summary>
    /// The key of a measurement, "SOURCE:ID" in text; keys with the same source and ID are equal.
    /// </summary>
    public sealed record MeasurementKey(string Source, ulong ID)
    {
        /// <summary>
        /// Parses a key from its "SOURCE:ID" text form.
        /// </summary>
        public static MeasurementKey Parse(string value)
        {
            string[] parts = value.Split(':');

            if (parts.Length != 2 || !ulong.TryParse(parts[1], out ulong id))
                throw new FormatException($"Measurement key \"{value}\" is not in the form \"SOURCE:ID\".");

            return new MeasurementKey(parts[0].Trim(), id);
        }

        /// <inheritdoc/>
        public override string ToString() => $"{Source}:{ID}";
    }

    /// <summary>
    /// A value of a measurement at a time.
    /// </summary>
    public interface IMeasurement
    {
        /// <summary>
        /// Gets the key of the measurement.
        /// </summary>
        MeasurementKey Key { get; }

        /// <summary>
        /// Gets the raw value.
        /// </summary>
        double Value { get; }

        /// <summary>
        /// Gets the value with its adjustments applied.
        /// </summary>
        double AdjustedValue { get; }

        /// <summary>
        /// Gets the time of the value.
        /// </summary>
        Ticks Timestamp { get; }
    }

    /// <summary>
    /// A plain measurement with no adjustment: <see cref="AdjustedValue"/> is <see cref="Value"/>.
    /// </summary>
    public class Measurement : IMeasurement
    {
        /// <inheritdoc/>
        public MeasurementKey Key { get; set; }

        /// <inheritdoc/>
        public double Value { get; set; }

        /// <inheritdoc/>
        public double AdjustedValue => Value;

        /// <inheritdoc/>
        public Ticks Timestamp { get; set; }
    }
}

namespace GSF.TimeSeries.Adapters
{
    /// <summary>
    /// Marks a method that an operator can invoke by name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AdapterCommandAttribute : Attribute
    {
        /// <summary>
        /// Creates a new <see cref="AdapterCommandAttribute"/>.
        /// </summary>
        public AdapterCommandAttribute(string description, params string[] allowedRoles)
        {
        }
    }

    /// <summary>
    /// Base class of an action adapter that the host creates from a name and a connection string.
    /// </summary>
    public abstract class FacileActionAdapterBase : IDisposable
    {
        private bool m_enabled;

        /// <summary>
        /// Occurs when the adapter reports a status message.
        /// </summary>
        public event EventHandler<EventArgs<string>> StatusMessage;

        /// <summary>
        /// Occurs when the adapter reports an exception.
        /// </summary>
        public event EventHandler<EventArgs<Exception>> ProcessException;

        /// <summary>
        /// Gets or sets the name of the adapter.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the connection string of the adapter.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Gets the input measurement keys, set by <see cref="Initialize"/> from "inputMeasurementKeys".
        /// </summary>
        public MeasurementKey[] InputMeasurementKeys { get; private set; } = Array.Empty<MeasurementKey>();

        /// <summary>
        /// Gets or sets the output measurements.
        /// </summary>
        public virtual IMeasurement[] OutputMeasurements { get; set; }

        /// <summary>
        /// Gets or sets the number of frames per second.
        /// </summary>
        public int FramesPerSecond { get; set; }

        /// <summary>
        /// Gets flag that determines if the adapter supports temporal processing.
        /// </summary>
        public abstract bool SupportsTemporalProcessing { get; }

        /// <summary>
        /// Gets the status of the adapter.
        /// </summary>
        public virtual string Status => $"          Adapter name: {Name}\n            Is running: {m_enabled}\n    Input measurements: {string.Join(", ", InputMeasurementKeys.AsEnumerable())}\n";

        /// <summary>
        /// Reads the input measurement keys, separated by ";" or ",", from the connection string.
        /// </summary>
        public virtual void Initialize()
        {
            ConnectionString.ParseKeyValuePairs(';', '=', '{', '}', true).TryGetValue("inputMeasurementKeys", out string keys);

            InputMeasurementKeys = (keys ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(MeasurementKey.Parse).ToArray();
        }

        /// <summary>
        /// Starts the adapter.
        /// </summary>
        public virtual void Start() => m_enabled = true;

        /// <summary>
        /// Stops the adapter.
        /// </summary>
        public virtual void Stop() => m_enabled = false;

        /// <summary>
        /// Queues measurements for processing.
        /// </summary>
        public abstract void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements);

        /// <summary>
        /// Gets a short status of at most <paramref name="maxLength"/> characters.
        /// </summary>
        public abstract string GetShortStatus(int maxLength);

        /// <summary>
        /// Releases the resources of the adapter.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources of the adapter.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Raises <see cref="StatusMessage"/>.
        /// </summary>
        protected void OnStatusMessage(MessageLevel level, string status) => StatusMessage?.Invoke(this, new EventArgs<string>($"[{level}] {status}"));

        /// <summary>
        /// Raises <see cref="ProcessException"/>.
        /// </summary>
        protected void OnProcessException(MessageLevel level, Exception ex) => ProcessException?.Invoke(this, new EventArgs<Exception>(ex));
    }
}
