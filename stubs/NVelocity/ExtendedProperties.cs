// Stand-in for NVelocity (and its Commons.Collections), which no package registry serves.
using System.Collections.Generic;

namespace Commons.Collections
{
    /// <summary>Settings for the template engine, by key.</summary>
    public class ExtendedProperties
    {
        private readonly Dictionary<string, object> _valores = new Dictionary<string, object>();

        public void AddProperty(string key, object value)
        {
            _valores[key] = value;
        }

        public string GetString(string key, string defaultValue)
        {
            object valor;
            return _valores.TryGetValue(key, out valor) && valor != null ? valor.ToString() : defaultValue;
        }
    }
}
