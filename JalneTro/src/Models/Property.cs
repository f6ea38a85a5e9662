using Alvilix.FF.Foundation;
using Alvilix.Models;

namespace JalneTro.Models
{
    /// <summary>
    /// A name and value pair, both kept as strings.
    /// </summary>
    public class Property
    {
        /// <summary>
        /// Name of the property
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Value of the property
        /// </summary>
        public string Value { get; set; }

    }
}
