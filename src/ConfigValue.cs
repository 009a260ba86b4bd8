using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Qualevex.Utilities {
    /// <summary>
    /// A class to represent a config assignment statement.
    /// A well formed string can be given to the constructor and the name and value represented by the string can be extracted.
    /// 
    /// A config assignment statement has the form::
    /// <code>
    /// assignment := id = val;
    /// id := some id that obeys the following regex: [a-zA-Z_][a-zA-Z0-9_]*
    /// val := some legal value 
    /// </code>
    /// 
    /// eg::
    /// <code>
    /// x = 1;
    /// </code>
    /// sets the name to "x" and the value to 1 (an int)
    /// 
    /// Legal values are:
    /// 
    /// ints::
    /// any string of numbers 
    /// 
    /// reals::
    /// any real number with a '.' and digits after. eg 2.0 or 4.654
    /// 
    /// strings::
    /// any string within straight quotes ("), eg "string"
    /// 
    /// arrays::
    /// Values can actually be arranged into what are essentially nested lists of ConfigValues.
    /// These values are arranged with square brackets like python lists:
    /// eg::
    /// [1, 2, 4.0]
    /// The semantics associated with nested ConfigValues is up to the application. This implementation
    /// gives no semantic guarantees.
    /// </summary>
    public class ConfigValue {
        protected string _name;
        protected object _value;

        private static Regex _idRegex = new Regex("^[a-zA-Z_][a-zA-Z0-9_]*$", RegexOptions.Compiled);

        /// <summary>
        ///Constructs a ConfigValue from an assignment statement::
        ///assign := id = value;
        ///value := [0-9]+ | [0-9]+.[0-9]+ | "[a-zA-Z0-9\n\r\t]"
        ///
        /// </summary>
        public static ConfigValue NewFromAssignment(string str) {
            // Splits at the first '=', so an '=' inside a quoted value stays in the value: s =
            // "a=b"; gives name s and value a=b.
            int ind = str.IndexOf('=');
            if (ind < 0) {
                return null;
            }

            string name = str.Substring(0, ind).Trim();
            string val = str.Substring(ind + 1).Trim();

            // Malformed input returns null rather than throwing. This applies to an empty name or
            // a value without its closing ';'.
            if (name == "" || !val.EndsWith(";")) {
                return null;
            }
            else {
                // Drops the ';' and any spaces before it, so x = 1 ; yields the text 1.
                val = val.Substring(0, val.Length - 1).Trim();
            }

            lock (_idRegex) {
                if (!_idRegex.IsMatch(name)) {
                    return null;
                }
            }

            if (val.Length >= 2 && val.StartsWith("\"") && val.EndsWith("\"")) {
                // Only the outer quotes are removed and no escapes are processed, so "a\tb" keeps
                // the backslash and t as two characters.
                return new ConfigValue(name, val.Substring(1, val.Length - 2));
            }
            else if (val.StartsWith("[") && val.EndsWith("]")) {
                // Each element is parsed as its own assignment under the parent's name, so every
                // element carries that name. A bad element throws instead of returning null. An
                // empty list [] yields one empty entry, which fails and throws. Elements are split
                // only at commas outside quotes and nested brackets.
                IList<ConfigValue> conVals = new List<ConfigValue>();
                string arr = val.Substring(1, val.Length - 2);
                List<string> entries = new List<string>();
                int depth = 0, start = 0;
                bool quoted = false;
                for (int i = 0; i <= arr.Length; i++) {
                    if (i == arr.Length || (arr[i] == ',' && depth == 0 && !quoted)) {
                        entries.Add(arr.Substring(start, i - start));
                        start = i + 1;
                    }
                    else if (arr[i] == '"') {
                        quoted = !quoted;
                    }
                    else if (!quoted && arr[i] == '[') {
                        depth++;
                    }
                    else if (!quoted && arr[i] == ']') {
                        depth--;
                    }
                }
                foreach (string entry in entries) {
                    ConfigValue cv = NewFromAssignment(name + " = " + entry + ";");
                    if (cv == null) {
                        throw new Exception("Failed to parse " + val);
                    }
                    conVals.Add(cv);
                }
                return new ConfigValue(name, conVals);
            }

            int tmpInt;
            double tmpDouble;
            // Int is tried before double, so 3 is stored as an int and 3.0 as a double. 3000000000
            // overflows Int32 and is stored as a double. Both parses use the current culture.
            if (Int32.TryParse(val, out tmpInt)) {
                return new ConfigValue(name, tmpInt);
            }
            else if (Double.TryParse(val, out tmpDouble)) {
                return new ConfigValue(name, tmpDouble);
            }
            // Anything else, such as an unquoted word, gives null.
            return null;
        }

        ~ConfigValue() {
        }

        /// <summary>
        /// The value stays null until a SetValue call. The getters, GetConfigValueType and
        /// ValueToString all dereference it.
        /// </summary>
        public ConfigValue() : this("") { }
        public ConfigValue(string name) {
            _name = name;
        }

        public ConfigValue(string name, double val) : this(name, (object)val) { }
        public ConfigValue(string name, long val) : this(name, (object)val) { }
        public ConfigValue(string name, int val) : this(name, (object)val) { }
        public ConfigValue(string name, string val) : this(name, (object)val) { }
        public ConfigValue(string name, IList<ConfigValue> cfv) : this(name, (object)cfv) { }

        public string Name {
            get {
                return _name;
            }
            set {
                _name = value;
            }
        }

        public void SetValue(double val) { _value = val; }
        public void SetValue(long val) { _value = val; }
        public void SetValue(int val) { _value = val; }
        public void SetValue(string val) { _value = val; }
        public void SetValue(IList<ConfigValue> val) { _value = val; }

        /// <summary>
        /// Narrowing conversions use plain casts, so a double truncates toward zero (2.7 gives 2,
        /// -2.7 gives -2) and a long too large for int wraps.
        /// </summary>
        public double GetDouble() { return (double)ConvertToType(typeof(double)); }
        public long GetLong() { return (long)ConvertToType(typeof(long)); }
        public int GetInt() { return (int)ConvertToType(typeof(int)); }
        public short GetShort() { return (short)ConvertToType(typeof(short)); }
        public string GetString() { return (string)ConvertToType(typeof(string)); }
        public IList<ConfigValue> GetArray() { return (IList<ConfigValue>)ConvertToType(typeof(IList<ConfigValue>)); }

        public Type GetConfigValueType() { return _value.GetType(); }

        public string ValueToString() {
            StringBuilder buf = new StringBuilder();

            // Element names are dropped, so an array prints as its values only, e.g. [1, 2.0,
            // "a"].
            if (_value is IList<ConfigValue>) {
                buf.Append("[");
                IList<ConfigValue> ary = (IList<ConfigValue>)_value;
                for (int i = 0; i < ary.Count; i++) {
                    ConfigValue val = ary[i];
                    buf.Append(val.ValueToString());
                    if (i != ary.Count - 1) {
                        buf.Append(", ");
                    }
                }
                buf.Append("]");
            }
            else if (_value.GetType() == typeof(String)) {
                buf.Append("\"");
                buf.Append(ConvertToType(typeof(string)));
                buf.Append("\"");
            }
            else {
                buf.Append(ConvertToType(typeof(string)));
            }
            return buf.ToString();
        }

        public override string ToString() {
            return _name + " = " + ValueToString() + ";";
        }

        protected object ConvertToType(Type t) {
            // An exact or assignable type is returned unchanged, e.g. a List<ConfigValue>
            // requested as IList<ConfigValue>.
            if (_value.GetType() == t || t.IsInstanceOfType(_value)) {
                return _value;
            }

            if (t == typeof(string)) {
                if (_value.GetType() == typeof(double)) {
                    // A whole double gets a separator and a 0 appended, so 2.0 prints as 2.0
                    // rather than 2 and parses back as a double. Exponent forms such as 1E+20 are
                    // left as they are.
                    System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
                    string s = _value.ToString();
                    if (!(s.Contains(culture.NumberFormat.NumberDecimalSeparator)
                            || s.Contains("e") || s.Contains("E"))) {
                        s = s + culture.NumberFormat.NumberDecimalSeparator + "0";
                    }
                    return s;
                }
                else {
                    return _value.ToString();
                }
            }
            else if (_value.GetType() == typeof(string)) {
                if (t == typeof(double)) {
                    return Double.Parse(_value.ToString());
                }
                else if (t == typeof(long)) {
                    return Int64.Parse(_value.ToString());
                }
                else if (t == typeof(int)) {
                    return Int32.Parse(_value.ToString());
                }
                else if (t == typeof(short)) {
                    return Int16.Parse(_value.ToString());
                }
            }
            else if (_value.GetType() == typeof(double)) {
                if (t == typeof(long)) {
                    return (long)(double)_value;
                }
                else if (t == typeof(int)) {
                    return (int)(double)_value;
                }
                else if (t == typeof(short)) {
                    return (short)(double)_value;
                }
            }
            else if (_value.GetType() == typeof(long)) {
                if (t == typeof(double)) {
                    return (double)(long)_value;
                }
                else if (t == typeof(int)) {
                    return (int)(long)_value;
                }
                else if (t == typeof(short)) {
                    return (short)(long)_value;
                }
            }
            else if (_value.GetType() == typeof(int)) {
                if (t == typeof(double)) {
                    return (double)(int)_value;
                }
                else if (t == typeof(long)) {
                    return (long)(int)_value;
                }
                else if (t == typeof(short)) {
                    return (short)(int)_value;
                }
            }
            else if (_value.GetType() == typeof(short)) {
                if (t == typeof(double)) {
                    return (double)(short)_value;
                }
                else if (t == typeof(long)) {
                    return (long)(short)_value;
                }
                else if (t == typeof(int)) {
                    return (int)(short)_value;
                }
            }
            // Reached for any other pair, e.g. an array asked for as an int, or text asked for as
            // an array.
            throw new ArgumentException("Don't know the type of the value or the type being converted to.");
        }

        /// <summary>
        /// Accepts any object; only the typed public overloads limit what gets stored.
        /// </summary>
        protected ConfigValue(string name, Object cfv) : this(name) {
            _value = cfv;
        }
    }
}
