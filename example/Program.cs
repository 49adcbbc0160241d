/*
 * Creates the SQLite configuration database with one adapter row if the file is absent, then reads
 * back the row for the named adapter. It builds a DraneNixControlAdapter from that row, then
 * initializes and starts it. Each standard input line is then routed by its first word: a number
 * is queued as a measurement, "status" prints the adapter's status, and anything else is run as an
 * adapter command through reflection. End of input stops the adapter.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GSF.Data;
using GSF.Data.Model;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using ObleRia.Model;

namespace ObleRia.Example
{
    /// <summary>
    /// The host's part: loads the adapter's row from the configuration database, runs the adapter and
    /// passes it the lines read from standard input.
    /// </summary>
    public static class Program
    {
        private const string Database = "ObleRia.db";

        /// <summary>
        /// Runs the adapter named by the first argument; each line read is a measurement value, "status",
        /// or an adapter command with its arguments.
        /// </summary>
        public static void Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "DRANENIX";
            // This is checked before the connection opens, because opening a SQLite connection
            // creates the file.
            bool missing = !File.Exists(Database);
            CustomActionAdapter record;

            // AdoDataConnection reads its connection string from the environment variable named by
            // its settings category, so this must be set before the connection is opened.
            Environment.SetEnvironmentVariable("systemSettings", $"Data Source={Database}");

            using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
            {
                if (missing)
                {
                    connection.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Model", "CustomActionAdapter.sql")));
                    // The seeded connection string supplies the input key that numeric lines are
                    // sent to.
                    connection.ExecuteNonQuery("INSERT INTO CustomActionAdapter(AdapterName, ConnectionString) VALUES({0}, {1})", name, "inputMeasurementKeys=PPA:1");
                }

                // This is null when no row matches, such as when an existing database holds a
                // different adapter name.
                record = new TableOperations<CustomActionAdapter>(connection).QueryRecordWhere("AdapterName = {0}", name);
            }

            if (record is null)
            {
                Console.WriteLine($"No adapter \"{name}\" in {Database}.");
                return;
            }

            using DraneNixControlAdapter adapter = new DraneNixControlAdapter { Name = record.AdapterName, ConnectionString = record.ConnectionString };

            adapter.StatusMessage += (_, e) => Console.WriteLine(e.Argument);
            adapter.ProcessException += (_, e) => Console.WriteLine($"[Exception] {e.Argument.Message}");
            adapter.Initialize();
            adapter.Start();

            string line;

            while ((line = Console.ReadLine()) is not null)
            {
                // A blank or all-space line gives no words and is skipped.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                if (words.Length == 0)
                    continue;

                // The first word decides the route: "3 x" queues the value 3 and ignores "x".
                if (double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    adapter.QueueMeasurementsForProcessing(new[] { new Measurement { Key = adapter.InputMeasurementKeys[0], Value = value, Timestamp = DateTime.UtcNow.Ticks } });
                else if (words[0] == "status")
                    Console.WriteLine(adapter.Status);
                else
                    Invoke(adapter, words);
            }

            // This is reached when ReadLine returns null at end of input, after which using
            // disposes the adapter.
            adapter.Stop();
        }

        /// <summary>
        /// Invokes the adapter command named by the first word with the other words as its arguments.
        /// </summary>
        private static void Invoke(DraneNixControlAdapter adapter, string[] words)
        {
            // A method matches by name and parameter count, so "Foo a b" picks a command Foo that
            // takes two parameters.
            MethodInfo command = adapter.GetType().GetMethods().FirstOrDefault(method => method.Name == words[0] &&
                method.GetCustomAttribute<AdapterCommandAttribute>() is not null && method.GetParameters().Length == words.Length - 1);

            try
            {
                // Each word is converted to its parameter's type using the invariant culture, and
                // a failed conversion falls to the catch below.
                object[] arguments = (command ?? throw new MissingMethodException($"No command \"{words[0]}\" takes {words.Length - 1} argument(s)."))
                    .GetParameters().Select((parameter, index) => Convert.ChangeType(words[index + 1], parameter.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                object result = command.Invoke(adapter, arguments);

                if (command.ReturnType != typeof(void))
                    Console.WriteLine(result);
            }
            catch (Exception ex)
            {
                // Invoke wraps a command's own exception in TargetInvocationException, so the
                // inner message is the one printed.
                Console.WriteLine($"[Exception] {(ex as TargetInvocationException)?.InnerException.Message ?? ex.Message}");
            }
        }
    }
}
