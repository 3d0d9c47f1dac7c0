// Stand-in for NVelocity, which no package registry serves: an engine for the part of the
// template language that the project's templates use ($name, $name.Prop.Prop, ${...}, $!...,
// #foreach($x in $list) with $velocityCount, #if/#elseif/#else/#end, ## and #* *# comments).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Commons.Collections;
using NVelocity.Context;

namespace NVelocity.Context
{
    public interface IContext
    {
        object Put(string key, object value);
        object Get(string key);
    }
}

namespace NVelocity
{
    public class VelocityContext : IContext
    {
        private readonly Dictionary<string, object> _valores = new Dictionary<string, object>();

        public object Put(string key, object value)
        {
            object anterior = Get(key);
            _valores[key] = value;
            return anterior;
        }

        public object Get(string key)
        {
            object valor;
            return _valores.TryGetValue(key, out valor) ? valor : null;
        }
    }
}

namespace NVelocity.App
{
    /// <summary>
    /// Loads templates by name from the folders of "file.resource.loader.path" (comma-separated),
    /// the only resource loader there is.
    /// </summary>
    public class VelocityEngine
    {
        private string[] _carpetas = new string[] { "." };

        public void Init(ExtendedProperties props)
        {
            string cargador = props.GetString("resource.loader", "file");
            if (cargador != "file")
                throw new ArgumentException("Solo se admite resource.loader = file: " + cargador);
            _carpetas = props.GetString("file.resource.loader.path", ".").Split(',');
        }

        /// <summary>Throws ResourceNotFoundException when no folder holds the template.</summary>
        public Template GetTemplate(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                foreach (string carpeta in _carpetas)
                {
                    string ruta = Path.Combine(carpeta.Trim(), name);
                    if (File.Exists(ruta))
                        return new Template(name, File.ReadAllText(ruta, Encoding.UTF8));
                }
            }
            throw new Exception.ResourceNotFoundException("No se encuentra la plantilla '" + name + "'");
        }
    }
}

namespace NVelocity.Exception
{
    public class ResourceNotFoundException : System.Exception
    {
        public ResourceNotFoundException(string message) : base(message) { }
    }

    public class ParseErrorException : System.Exception
    {
        public ParseErrorException(string message) : base(message) { }
    }
}
