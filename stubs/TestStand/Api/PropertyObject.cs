// Stand-in for the TestStand engine API (NationalInstruments.TestStand.Interop.API): property objects and expressions.
// A property object wraps an element of a sequence file (format in SequenceFile.cs). Lookups are dotted paths: a
// lookup "a.b.c" matches a child <Property Name="a.b.c">, else nested properties a -> b -> c; a part may also name a
// child element such as <Locals> or <FileGlobals>; "" is the object itself. An array is a property whose children
// are <Element>s.
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NationalInstruments.TestStand.Interop.AdapterAPI;

namespace NationalInstruments.TestStand.Interop.API
{
    public class PropertyObject : TestStandObject
    {
        private readonly Step _step;

        internal PropertyObject(XElement element, SequenceFile ownerFile, Step step)
        {
            Element = element;
            OwnerFile = ownerFile;
            _step = step;
        }

        internal XElement Element { get; }
        internal SequenceFile OwnerFile { get; }
        internal Step OwnerStep => _step ?? this as Step;

        public PropertyObject AsPropertyObject()
        {
            return this;
        }

        public bool Exists(string lookupString, int options)
        {
            return Find(lookupString) != null;
        }

        // A property holding a <Module> (such as VIModule) is a LabVIEW module.
        public PropertyObject GetPropertyObject(string lookupString, int options)
        {
            var property = Require(lookupString);
            var module = property.Name == "Property" ? property.Element("Module") : null;
            return module != null ? new LabVIEWModule(module, OwnerFile, OwnerStep) : new PropertyObject(property, OwnerFile, OwnerStep);
        }

        public string GetValString(string lookupString, int options)
        {
            var property = Require(lookupString);
            var value = (string)property.Attribute("Value");
            return value ?? (property.HasElements ? throw StandIn.Fail($"The property '{lookupString}' is not a string.") : string.Empty);
        }

        public bool GetValBoolean(string lookupString, int options)
        {
            var value = GetValString(lookupString, options);
            return bool.TryParse(value, out var result) ? result : throw StandIn.Fail($"The property '{lookupString}' is not a boolean: '{value}'.");
        }

        // Creates the property when it does not exist.
        public void SetValString(string lookupString, int options, string newValue)
        {
            var property = Find(lookupString);
            if (property == null)
            {
                property = new XElement("Property", new XAttribute("Name", lookupString));
                Element.Add(property);
            }

            property.SetAttributeValue("Value", newValue);
        }

        public int GetNumElements()
        {
            return Element.Elements("Element").Count();
        }

        public PropertyObject GetPropertyObjectByOffset(int arrayOffset, int options)
        {
            return new PropertyObject(Element.Elements("Element").ElementAt(arrayOffset), OwnerFile, OwnerStep);
        }

        internal static PropertyObject FromValue(string value)
        {
            return new PropertyObject(new XElement("Property", new XAttribute("Value", value)), null, null);
        }

        internal string Attr(string name)
        {
            return (string)Element.Attribute(name) ?? string.Empty;
        }

        internal void SetAttr(string name, string value)
        {
            Element.SetAttributeValue(name, value);
        }

        internal bool BoolAttr(string name, bool defaultValue)
        {
            var text = (string)Element.Attribute(name);
            return text == null ? defaultValue : bool.TryParse(text, out var value) ? value : throw StandIn.Fail($"Invalid {name} '{text}': expected true or false.");
        }

        internal T EnumAttr<T>(string name, T defaultValue) where T : struct
        {
            var text = (string)Element.Attribute(name);
            if (text == null)
            {
                return defaultValue;
            }

            var names = System.Enum.GetNames(typeof(T));
            return names.Contains(text) ? (T)System.Enum.Parse(typeof(T), text) : throw StandIn.Fail($"Invalid {name} '{text}': expected one of {string.Join(", ", names)}.");
        }

        private XElement Require(string lookupString)
        {
            return Find(lookupString) ?? throw StandIn.Fail($"Unknown variable or property name '{lookupString}'.");
        }

        private XElement Find(string lookupString)
        {
            return string.IsNullOrEmpty(lookupString) ? Element : Find(Element, lookupString.Split('.'), 0);
        }

        // Longest matching name first, so a property named "a.b" wins over nested a -> b.
        private static XElement Find(XElement parent, string[] parts, int start)
        {
            for (var end = parts.Length; end > start; end--)
            {
                var name = string.Join(".", parts, start, end - start);
                var child = parent.Elements("Property").FirstOrDefault(property => (string)property.Attribute("Name") == name)
                    ?? (end == start + 1 ? parent.Elements().FirstOrDefault(element => element.Name.LocalName == name && name != "Property") : null);
                var found = child == null || end == parts.Length ? child : Find(child, parts, end);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    // Evaluates a string literal ("..." or @"...") or a property lookup such as Locals.X against the context.
    public class Expression : TestStandObject
    {
        private static readonly Regex Lookup = new Regex(@"^[A-Za-z_]\w*(\.[A-Za-z_]\w*)*$");

        internal Expression()
        {
        }

        public string Text { get; set; } = string.Empty;

        public PropertyObject Evaluate(PropertyObject context, int options)
        {
            var text = (Text ?? string.Empty).Trim();
            if (StandIn.TryParseStringLiteral(text, out var value))
            {
                return PropertyObject.FromValue(value);
            }

            if (Lookup.IsMatch(text) && context != null && context.Exists(text, 0))
            {
                return PropertyObject.FromValue(context.GetValString(text, 0));
            }

            throw StandIn.Fail($"Expression error: '{text}' is neither a string literal nor a property of the evaluation context.");
        }

        // The literal's value when the expression is a constant string, else null.
        public PropertyObject GetConstantValue()
        {
            return StandIn.TryParseStringLiteral((Text ?? string.Empty).Trim(), out var value) ? PropertyObject.FromValue(value) : null;
        }
    }
}
