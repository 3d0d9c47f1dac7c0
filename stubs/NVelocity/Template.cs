// Stand-in for NVelocity, which no package registry serves: the parser and renderer of a
// template (see VelocityEngine.cs for the subset of the language it understands).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NVelocity.Context;
using NVelocity.Exception;

namespace NVelocity
{
    /// <summary>
    /// Parses the template text once, in the constructor, into a tree of nodes (literal text,
    /// references, #foreach and #if blocks) with a recursive-descent reader. LeerBloque drives that
    /// reader and stops on #else, #elseif or #end, so the directive that opened the block can check
    /// which closer it got. Merge then walks the tree against the context. Each #foreach body runs
    /// in a child scope that holds the loop variable and $velocityCount, and a name not found there
    /// falls back to the parent scope and finally to the context. References resolve properties,
    /// fields and methods by reflection, ignoring case, and then dictionary keys. A reference that
    /// gives null prints its own source text, or nothing when written with $!.
    /// </summary>
    public class Template
    {
        private readonly List<Nodo> _nodos;

        public Template(string name, string text)
        {
            int pos = 0;
            string cierre;
            _nodos = new Lector(text, name).LeerBloque(ref pos, out cierre);
            if (cierre != null)
                throw new ParseErrorException(name + ": #" + cierre + " sin directiva que lo abra");
        }

        public void Merge(IContext context, TextWriter writer)
        {
            var ambito = new Ambito(context, null);
            foreach (Nodo nodo in _nodos)
                nodo.Escribir(ambito, writer);
        }

        #region evaluacion
        private class Ambito
        {
            private readonly IContext _contexto;
            private readonly Ambito _padre;
            private readonly Dictionary<string, object> _locales = new Dictionary<string, object>();

            public Ambito(IContext contexto, Ambito padre) { _contexto = contexto; _padre = padre; }

            public void Poner(string nombre, object valor) { _locales[nombre] = valor; }

            public object Obtener(string nombre)
            {
                object valor;
                if (_locales.TryGetValue(nombre, out valor)) return valor;
                return _padre != null ? _padre.Obtener(nombre) : _contexto.Get(nombre);
            }
        }

        private abstract class Nodo
        {
            public abstract void Escribir(Ambito ambito, TextWriter writer);
        }

        private class Texto : Nodo
        {
            public string Valor;
            public override void Escribir(Ambito ambito, TextWriter writer) { writer.Write(Valor); }
        }

        private class Referencia : Nodo
        {
            public string Raiz;
            public List<string> Miembros = new List<string>();
            public List<List<Expresion>> Argumentos = new List<List<Expresion>>();
            public bool Silenciosa;
            public string Original;

            public object Evaluar(Ambito ambito)
            {
                object valor = ambito.Obtener(Raiz);
                for (int i = 0; i < Miembros.Count && valor != null; i++)
                    valor = Miembro(valor, Miembros[i], Argumentos[i] == null ? null : Argumentos[i].Select(a => a.Evaluar(ambito)).ToArray());
                return valor;
            }

            public override void Escribir(Ambito ambito, TextWriter writer)
            {
                object valor = Evaluar(ambito);
                if (valor == null)
                    writer.Write(Silenciosa ? "" : Original);
                else
                    writer.Write(ATexto(valor));
            }

            /// <summary>
            /// A property, field or dictionary key of the object, or the result of its method
            /// when argumentos is not null; a Type gives its static members.
            /// </summary>
            private static object Miembro(object objeto, string nombre, object[] argumentos)
            {
                Type tipo = objeto as Type ?? objeto.GetType();
                object destino = objeto is Type ? null : objeto;
                BindingFlags flags = BindingFlags.Public | BindingFlags.IgnoreCase | (destino == null ? BindingFlags.Static : BindingFlags.Instance);
                if (argumentos != null)
                {
                    foreach (MethodInfo metodo in tipo.GetMethods(flags).Where(m => string.Equals(m.Name, nombre, StringComparison.OrdinalIgnoreCase)))
                    {
                        ParameterInfo[] parametros = metodo.GetParameters();
                        if (parametros.Length != argumentos.Length) continue;
                        try
                        {
                            object[] valores = parametros.Select((pi, i) => argumentos[i] == null || pi.ParameterType.IsInstanceOfType(argumentos[i]) ? argumentos[i]
                                : Convert.ChangeType(argumentos[i], pi.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                            return metodo.Invoke(destino, valores);
                        }
                        catch (InvalidCastException) { }
                        catch (FormatException) { }
                    }
                    return null;
                }
                PropertyInfo propiedad = tipo.GetProperty(nombre, flags);
                if (propiedad != null && propiedad.GetIndexParameters().Length == 0) return propiedad.GetValue(destino, null);
                FieldInfo campo = tipo.GetField(nombre, flags);
                if (campo != null) return campo.GetValue(destino);
                IDictionary diccionario = destino as IDictionary;
                return diccionario != null && diccionario.Contains(nombre) ? diccionario[nombre] : null;
            }
        }

        private class Literal : Nodo
        {
            public object Valor;
            public override void Escribir(Ambito ambito, TextWriter writer) { writer.Write(ATexto(Valor)); }
        }

        private class ParaCada : Nodo
        {
            public string Variable;
            public Referencia Lista;
            public List<Nodo> Cuerpo;

            public override void Escribir(Ambito ambito, TextWriter writer)
            {
                IEnumerable elementos = Lista.Evaluar(ambito) as IEnumerable;
                if (elementos == null || elementos is string) return;
                int cuenta = 0;
                foreach (object elemento in elementos)
                {
                    var interno = new Ambito(null, ambito);
                    interno.Poner(Variable, elemento);
                    interno.Poner("velocityCount", ++cuenta);
                    foreach (Nodo nodo in Cuerpo) nodo.Escribir(interno, writer);
                }
            }
        }

        private class Si : Nodo
        {
            public List<Expresion> Condiciones = new List<Expresion>();
            public List<List<Nodo>> Ramas = new List<List<Nodo>>();
            public List<Nodo> Sino;

            public override void Escribir(Ambito ambito, TextWriter writer)
            {
                List<Nodo> elegida = Sino;
                for (int i = 0; i < Condiciones.Count; i++)
                {
                    if (Verdadero(Condiciones[i].Evaluar(ambito))) { elegida = Ramas[i]; break; }
                }
                if (elegida != null)
                    foreach (Nodo nodo in elegida) nodo.Escribir(ambito, writer);
            }
        }

        private class Expresion
        {
            public string Operador;
            public Expresion Izquierda, Derecha;
            public Nodo Hoja;

            public object Evaluar(Ambito ambito)
            {
                if (Hoja != null)
                    return Hoja is Referencia ? ((Referencia)Hoja).Evaluar(ambito) : ((Literal)Hoja).Valor;
                switch (Operador)
                {
                    case "!": return !Verdadero(Izquierda.Evaluar(ambito));
                    case "&&": return Verdadero(Izquierda.Evaluar(ambito)) && Verdadero(Derecha.Evaluar(ambito));
                    case "||": return Verdadero(Izquierda.Evaluar(ambito)) || Verdadero(Derecha.Evaluar(ambito));
                }
                int comparacion;
                bool comparables = Comparar(Izquierda.Evaluar(ambito), Derecha.Evaluar(ambito), out comparacion);
                switch (Operador)
                {
                    case "==": return comparables && comparacion == 0;
                    case "!=": return !comparables || comparacion != 0;
                    case ">": return comparables && comparacion > 0;
                    case "<": return comparables && comparacion < 0;
                    case ">=": return comparables && comparacion >= 0;
                    default: return comparables && comparacion <= 0;
                }
            }

            private static bool Comparar(object a, object b, out int resultado)
            {
                resultado = 0;
                if (a == null || b == null)
                {
                    resultado = a == b ? 0 : 1;
                    return a == null && b == null;
                }
                decimal x, y;
                if (!(a is string && b is string) && Numero(a, out x) && Numero(b, out y))
                {
                    resultado = x.CompareTo(y);
                    return true;
                }
                resultado = string.CompareOrdinal(ATexto(a), ATexto(b));
                return true;
            }

            private static bool Numero(object valor, out decimal numero)
            {
                return decimal.TryParse(ATexto(valor), NumberStyles.Number, CultureInfo.InvariantCulture, out numero);
            }
        }

        private static bool Verdadero(object valor)
        {
            if (valor == null) return false;
            if (valor is bool) return (bool)valor;
            if (valor is string) return ((string)valor).Length > 0;
            ICollection coleccion = valor as ICollection;
            return coleccion == null || coleccion.Count > 0;
        }

        private static string ATexto(object valor)
        {
            if (valor is bool) return (bool)valor ? "true" : "false";
            IFormattable formateable = valor as IFormattable;
            return formateable != null ? formateable.ToString(null, CultureInfo.InvariantCulture) : valor.ToString();
        }
        #endregion

        #region lectura
        private class Lector
        {
            private readonly string _texto;
            private readonly string _nombre;

            public Lector(string texto, string nombre) { _texto = texto; _nombre = nombre; }

            private ParseErrorException Error(int pos, string mensaje)
            {
                int linea = 1;
                for (int i = 0; i < pos && i < _texto.Length; i++) if (_texto[i] == '\n') linea++;
                return new ParseErrorException(_nombre + ", linea " + linea + ": " + mensaje);
            }

            /// <summary>
            /// Reads nodes up to the end of the text or to a #else, #elseif or #end, which is
            /// returned in cierre (null at the end of the text).
            /// </summary>
            public List<Nodo> LeerBloque(ref int pos, out string cierre)
            {
                var nodos = new List<Nodo>();
                var texto = new StringBuilder();
                cierre = null;
                while (pos < _texto.Length)
                {
                    char c = _texto[pos];
                    if (c == '#')
                    {
                        string palabra = Palabra(pos + 1);
                        if (_texto.Substring(pos).StartsWith("##"))
                        {
                            int fin = _texto.IndexOf('\n', pos);
                            pos = fin < 0 ? _texto.Length : fin + 1;
                            continue;
                        }
                        if (_texto.Substring(pos).StartsWith("#*"))
                        {
                            int fin = _texto.IndexOf("*#", pos + 2);
                            if (fin < 0) throw Error(pos, "comentario sin cerrar");
                            pos = fin + 2;
                            continue;
                        }
                        // Only these five directive words are recognised, so #set, #parse,
                        // #include and any other directive are copied out as literal text, unlike
                        // NVelocity, which parses and runs them.
                        if (palabra == "foreach" || palabra == "if" || palabra == "else" || palabra == "elseif" || palabra == "end")
                        {
                            Volcar(nodos, texto);
                            pos += 1 + palabra.Length + (_texto[pos + 1] == '{' ? 2 : 0);
                            if (palabra == "foreach") nodos.Add(LeerParaCada(ref pos));
                            else if (palabra == "if") nodos.Add(LeerSi(ref pos));
                            else
                            {
                                cierre = palabra;
                                return nodos;
                            }
                            continue;
                        }
                    }
                    // A backslash before $ is copied as text and the reference after it is still
                    // evaluated, unlike Velocity, where \$ escapes the reference.
                    if (c == '$')
                    {
                        int inicio = pos;
                        Referencia referencia = LeerReferencia(ref pos);
                        if (referencia != null)
                        {
                            Volcar(nodos, texto);
                            nodos.Add(referencia);
                            continue;
                        }
                        pos = inicio;
                    }
                    texto.Append(c);
                    pos++;
                }
                Volcar(nodos, texto);
                return nodos;
            }

            private static void Volcar(List<Nodo> nodos, StringBuilder texto)
            {
                if (texto.Length == 0) return;
                nodos.Add(new Texto { Valor = texto.ToString() });
                texto.Clear();
            }

            private string Palabra(int pos)
            {
                if (pos < _texto.Length && _texto[pos] == '{') pos++;
                int inicio = pos;
                while (pos < _texto.Length && char.IsLetter(_texto[pos])) pos++;
                return _texto.Substring(inicio, pos - inicio);
            }

            private void SaltarEspacios(ref int pos)
            {
                while (pos < _texto.Length && char.IsWhiteSpace(_texto[pos])) pos++;
            }

            private void Esperar(ref int pos, string simbolo)
            {
                SaltarEspacios(ref pos);
                if (string.CompareOrdinal(_texto, pos, simbolo, 0, simbolo.Length) != 0)
                    throw Error(pos, "se esperaba '" + simbolo + "'");
                pos += simbolo.Length;
            }

            private Nodo LeerParaCada(ref int pos)
            {
                Esperar(ref pos, "(");
                SaltarEspacios(ref pos);
                Referencia variable = LeerReferencia(ref pos);
                Esperar(ref pos, "in");
                SaltarEspacios(ref pos);
                Referencia lista = LeerReferencia(ref pos);
                if (variable == null || lista == null) throw Error(pos, "#foreach mal formado");
                Esperar(ref pos, ")");
                string cierre;
                var nodo = new ParaCada { Variable = variable.Raiz, Lista = lista, Cuerpo = LeerBloque(ref pos, out cierre) };
                if (cierre != "end") throw Error(pos, "#foreach sin #end");
                return nodo;
            }

            private Nodo LeerSi(ref int pos)
            {
                var nodo = new Si();
                string cierre = "elseif";
                while (cierre == "elseif")
                {
                    Esperar(ref pos, "(");
                    nodo.Condiciones.Add(LeerO(ref pos));
                    Esperar(ref pos, ")");
                    nodo.Ramas.Add(LeerBloque(ref pos, out cierre));
                }
                if (cierre == "else") nodo.Sino = LeerBloque(ref pos, out cierre);
                if (cierre != "end") throw Error(pos, "#if sin #end");
                return nodo;
            }

            private Expresion LeerO(ref int pos)
            {
                Expresion izquierda = LeerY(ref pos);
                while (Sigue(ref pos, "||"))
                    izquierda = new Expresion { Operador = "||", Izquierda = izquierda, Derecha = LeerY(ref pos) };
                return izquierda;
            }

            private Expresion LeerY(ref int pos)
            {
                Expresion izquierda = LeerComparacion(ref pos);
                while (Sigue(ref pos, "&&"))
                    izquierda = new Expresion { Operador = "&&", Izquierda = izquierda, Derecha = LeerComparacion(ref pos) };
                return izquierda;
            }

            private Expresion LeerComparacion(ref int pos)
            {
                Expresion izquierda = LeerUnario(ref pos);
                // Only the symbol operators are read, and there is no arithmetic, so Velocity's
                // word forms (eq, ne, gt, lt, and, or, not) and +, -, * and / fail to parse here.
                foreach (string operador in new[] { "==", "!=", ">=", "<=", ">", "<" })
                {
                    if (Sigue(ref pos, operador))
                        return new Expresion { Operador = operador, Izquierda = izquierda, Derecha = LeerUnario(ref pos) };
                }
                return izquierda;
            }

            private Expresion LeerUnario(ref int pos)
            {
                SaltarEspacios(ref pos);
                if (Sigue(ref pos, "!")) return new Expresion { Operador = "!", Izquierda = LeerUnario(ref pos) };
                if (Sigue(ref pos, "("))
                {
                    Expresion interna = LeerO(ref pos);
                    Esperar(ref pos, ")");
                    return interna;
                }
                // A quoted string is kept exactly as written, so references inside double quotes
                // are not interpolated as Velocity does, and list or range literals such as [1..3]
                // are not accepted.
                if (pos < _texto.Length && (_texto[pos] == '"' || _texto[pos] == '\''))
                {
                    char comilla = _texto[pos];
                    int fin = _texto.IndexOf(comilla, pos + 1);
                    if (fin < 0) throw Error(pos, "cadena sin cerrar");
                    string valor = _texto.Substring(pos + 1, fin - pos - 1);
                    pos = fin + 1;
                    return new Expresion { Hoja = new Literal { Valor = valor } };
                }
                Referencia referencia = LeerReferencia(ref pos);
                if (referencia != null) return new Expresion { Hoja = referencia };
                int inicio = pos;
                while (pos < _texto.Length && (char.IsLetterOrDigit(_texto[pos]) || _texto[pos] == '.' || _texto[pos] == '-')) pos++;
                string palabra = _texto.Substring(inicio, pos - inicio);
                decimal numero;
                if (palabra == "true" || palabra == "false") return new Expresion { Hoja = new Literal { Valor = palabra == "true" } };
                if (decimal.TryParse(palabra, NumberStyles.Number, CultureInfo.InvariantCulture, out numero))
                    return new Expresion { Hoja = new Literal { Valor = numero } };
                throw Error(inicio, "expresion no valida");
            }

            private bool Sigue(ref int pos, string simbolo)
            {
                SaltarEspacios(ref pos);
                if (string.CompareOrdinal(_texto, pos, simbolo, 0, simbolo.Length) != 0) return false;
                pos += simbolo.Length;
                return true;
            }

            /// <summary>
            /// Reads $name, $!name, ${name}, $!{name} with .Member and .Method(arguments) parts; returns null,
            /// leaving pos where it was, when the text there is no reference.
            /// </summary>
            private Referencia LeerReferencia(ref int pos)
            {
                int inicio = pos;
                if (pos >= _texto.Length || _texto[pos] != '$') return null;
                int p = pos + 1;
                bool silenciosa = p < _texto.Length && _texto[p] == '!';
                if (silenciosa) p++;
                bool llaves = p < _texto.Length && _texto[p] == '{';
                if (llaves) p++;
                string raiz = Identificador(ref p);
                if (raiz == null) return null;
                var referencia = new Referencia { Raiz = raiz, Silenciosa = silenciosa };
                while (p + 1 < _texto.Length && _texto[p] == '.' && (char.IsLetter(_texto[p + 1]) || _texto[p + 1] == '_'))
                {
                    p++;
                    referencia.Miembros.Add(Identificador(ref p));
                    List<Expresion> argumentos = null;
                    if (p < _texto.Length && _texto[p] == '(')
                    {
                        p++;
                        argumentos = new List<Expresion>();
                        while (!Sigue(ref p, ")"))
                        {
                            if (argumentos.Count > 0) Esperar(ref p, ",");
                            argumentos.Add(LeerUnario(ref p));
                        }
                    }
                    referencia.Argumentos.Add(argumentos);
                }
                if (llaves)
                {
                    if (p >= _texto.Length || _texto[p] != '}') return null;
                    p++;
                }
                pos = p;
                referencia.Original = _texto.Substring(inicio, p - inicio);
                return referencia;
            }

            private string Identificador(ref int p)
            {
                int inicio = p;
                if (p >= _texto.Length || !(char.IsLetter(_texto[p]) || _texto[p] == '_')) return null;
                while (p < _texto.Length && (char.IsLetterOrDigit(_texto[p]) || _texto[p] == '_')) p++;
                return _texto.Substring(inicio, p - inicio);
            }
        }
        #endregion
    }
}
