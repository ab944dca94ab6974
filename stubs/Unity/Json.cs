/*
 * Stand-in for Unity's engine JSON serializer (UnityEngine.JsonUtility): the serialized fields (public, or
 * [SerializeField]) as JSON text, object references written as {"instanceID":N} and found again by that id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static string ToJson(object obj)
        {
            var text = new StringBuilder();
            WriteFields(obj, text);
            return text.ToString();
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite) =>
            ReadFields((Dictionary<string, object>)new Parser(json).Value(), objectToOverwrite);

        /// <summary>The fields the engine serializes, down to the engine's own base classes.</summary>
        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(MonoBehaviour)
                 && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized && !field.IsInitOnly && Serializable(field.FieldType)
                        && (field.IsPublic || field.IsDefined(typeof(SerializeField), false)))
                        yield return field;
        }

        /// <summary>
        /// Arrays and lists of arrays or lists pass this check, because the element type is checked
        /// again by this same test. Unity does not serialize jagged arrays or nested containers.
        /// </summary>
        private static bool Serializable(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
            || (type.IsArray ? type.GetArrayRank() == 1 && Serializable(type.GetElementType())
                : type.IsGenericType ? type.GetGenericTypeDefinition() == typeof(List<>) && Serializable(type.GetGenericArguments()[0])
                : !type.IsAbstract && !typeof(Delegate).IsAssignableFrom(type) && type.IsDefined(typeof(SerializableAttribute), false));

        private static void Write(object value, StringBuilder text)
        {
            switch (value)
            {
                // A null field is written as null here. Unity's serializer has no null for
                // strings, arrays, lists or serializable classes. It writes an empty string, an
                // empty array or an instance with default fields instead.
                case null:
                    text.Append("null");
                    break;
                case Object reference:
                    text.Append("{\"instanceID\":").Append(reference ? reference.GetInstanceID() : 0).Append('}');
                    break;
                case string s:
                    text.Append('"');
                    foreach (char c in s)
                        text.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? $"\\u{(int)c:x4}" : c.ToString());
                    text.Append('"');
                    break;
                case bool b:
                    text.Append(b ? "true" : "false");
                    break;
                case Enum e:
                    text.Append(Convert.ToInt64(e));
                    break;
                case IFormattable number when value.GetType().IsPrimitive:
                    text.Append(number.ToString(null, CultureInfo.InvariantCulture));
                    break;
                case IList list:
                    text.Append('[');
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0) text.Append(',');
                        Write(list[i], text);
                    }
                    text.Append(']');
                    break;
                default:
                    WriteFields(value, text);
                    break;
            }
        }

        private static void WriteFields(object value, StringBuilder text)
        {
            text.Append('{');
            bool first = true;
            foreach (var field in Fields(value.GetType()))
            {
                if (!first) text.Append(',');
                first = false;
                text.Append('"').Append(field.Name).Append("\":");
                Write(field.GetValue(value), text);
            }
            text.Append('}');
        }

        private static void ReadFields(Dictionary<string, object> json, object target)
        {
            foreach (var field in Fields(target.GetType()))
                if (json.TryGetValue(field.Name, out var node))
                    field.SetValue(target, Read(node, field.FieldType, field.GetValue(target)));
        }

        private static object Read(object node, Type type, object existing)
        {
            if (typeof(Object).IsAssignableFrom(type))
                return node is Dictionary<string, object> reference && reference.TryGetValue("instanceID", out var id)
                    ? Object.FindByInstanceID(Convert.ToInt32(id)) : null;
            if (node == null) return type.IsValueType ? existing : null;
            if (type == typeof(string)) return (string)node;
            if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(node));
            if (type.IsPrimitive) return Convert.ChangeType(node, type, CultureInfo.InvariantCulture);

            if (type.IsArray || type.IsGenericType)
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = ((List<object>)node).Select(item => Read(item, element, null)).ToArray();
                var array = Array.CreateInstance(element, items.Length);
                Array.Copy(items, array, items.Length);
                return type.IsArray ? array : Activator.CreateInstance(type, array);
            }

            var target = existing ?? Activator.CreateInstance(type, true);
            ReadFields((Dictionary<string, object>)node, target);
            return target;
        }

        /// <summary>Reads JSON text into dictionaries, lists, strings, doubles, booleans and nulls.</summary>
        private sealed class Parser
        {
            private readonly string _text;
            private int _at;

            public Parser(string text) => _text = text;

            public object Value()
            {
                switch (Peek())
                {
                    case '{':
                        var members = new Dictionary<string, object>();
                        for (_at++; Peek() != '}'; Skip(','))
                        {
                            string key = String();
                            Skip(':');
                            members[key] = Value();
                        }
                        _at++;
                        return members;
                    case '[':
                        var items = new List<object>();
                        for (_at++; Peek() != ']'; Skip(',')) items.Add(Value());
                        _at++;
                        return items;
                    case '"':
                        return String();
                    default:
                        int start = _at;
                        while (_at < _text.Length && ",:}] \t\r\n".IndexOf(_text[_at]) < 0) _at++;
                        string token = _text.Substring(start, _at - start);
                        return token switch
                        {
                            "null" => null,
                            "true" => true,
                            "false" => false,
                            _ => double.Parse(token, CultureInfo.InvariantCulture)
                        };
                }
            }

            private char Peek()
            {
                while (char.IsWhiteSpace(_text[_at])) _at++;
                return _text[_at];
            }

            /// <summary>
            /// A missing comma or colon is passed over here without complaint. Unity's JsonUtility
            /// rejects malformed JSON with an ArgumentException.
            /// </summary>
            private void Skip(char separator)
            {
                if (Peek() == separator) _at++;
            }

            private string String()
            {
                Peek();
                _at++;
                var text = new StringBuilder();
                for (char c; (c = _text[_at++]) != '"';)
                    text.Append(c != '\\' ? c : (c = _text[_at++]) switch
                    {
                        'n' => '\n',
                        't' => '\t',
                        'r' => '\r',
                        'b' => '\b',
                        'f' => '\f',
                        'u' => (char)Convert.ToInt32(_text.Substring((_at += 4) - 4, 4), 16),
                        _ => c
                    });
                return text.ToString();
            }
        }
    }
}
