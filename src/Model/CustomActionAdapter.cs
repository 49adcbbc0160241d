using GSF.Data.Model;

namespace ObleRia.Model
{
    /// <summary>
    /// Row of the host's configuration table of custom action adapters.
    /// </summary>
    public class CustomActionAdapter
    {
        /// <summary>
        /// Gets or sets the ID of the row.
        /// </summary>
        [PrimaryKey]
        public int ID { get; set; }

        /// <summary>
        /// Gets or sets the name of the adapter.
        /// </summary>
        public string AdapterName { get; set; }

        /// <summary>
        /// Gets or sets the connection string of the adapter.
        /// </summary>
        public string ConnectionString { get; set; }
    }
}
