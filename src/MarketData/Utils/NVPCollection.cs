using System.Collections.Generic;

namespace MarketData.Utils
{
    /// <summary>
    /// A list of name/value pairs that can be looked up by name.
    /// </summary>
    public class NVPCollection : List<NVP>
    {
        /// <summary>
        /// Pairs keyed by name; a later pair of the same name replaces an earlier one.
        /// </summary>
        public Dictionary<string, NVP> ToDictionary()
        {
            Dictionary<string, NVP> dict = new Dictionary<string, NVP>();
            foreach (NVP nvp in this)
            {
                dict[nvp.Name] = nvp;
            }
            return dict;
        }
    }
}
