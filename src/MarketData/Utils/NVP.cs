using System;
using System.Globalization;

namespace MarketData.Utils
{
    /// <summary>
    /// A name/value pair read from text of the form "Name=Value"; the value is split off at the
    /// first '=' and converted on request.
    /// </summary>
    public class NVP
    {
        public NVP(string nameValue)
        {
            int split = nameValue.IndexOf('=');
            Name = split < 0 ? nameValue : nameValue.Substring(0, split);
            Value = split < 0 ? string.Empty : nameValue.Substring(split + 1);
        }

        public string Name { get; private set; }

        public string Value { get; private set; }

        public T Get<T>()
        {
            return (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
