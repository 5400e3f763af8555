using Newtonsoft.Json.Linq;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Get the class used to send data to HiveMQ
    /// </summary>
    public class HiveMQPropV
	{
        #region private
        /// <summary>
        /// The short names n and v below are also the JSON field names, so renaming them changes
        /// what is sent and read.
        /// </summary>
        private string _name;
        /// <summary>
        /// A JToken, so v can hold a number, a string or an object as it appears in the JSON.
        /// </summary>
        private JToken _v;
        #endregion private

        /// <summary>
        /// Constructor
        /// </summary>
        public HiveMQPropV()
        {
        }

        /// <summary>
        /// Gets or sets name, 2021-12-10, 5.4.1.1
        /// </summary>
        public string n 
        {
            get
            {
                return _name;
            }
            set 
            {
                _name = value; 
            }
        }
        /// <summary>
        /// Gets or sets the value, 2021-12-10, 5.4.1.1
        /// </summary>
        public JToken v
        {
            get
            {
                return _v;
            }
            set
            {
                _v = value;
            }
        }
    }
}
