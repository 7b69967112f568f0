using System.Collections.Generic;

namespace ZalraRia.Solstice.Config
{
    /// <summary>One parsed JSON value; only the field matching Kind is meaningful.</summary>
    internal sealed class JsonValue
    {
        public JsonKind Kind;
        public bool Bool;
        public double Number;
        public string Text;
        /// <summary>
        /// Child checks this for null, so a non-object value reads as having no children.
        /// </summary>
        public Dictionary<string, JsonValue> Object;
    }
}
