/*
 * Carries one primitive or enum field read from XML: its stored type name, its text value, a null
 * flag and the class that declares the field. The deserializer uses these to find the field by
 * reflection and to parse the text into a typed value.
 */
using System;

namespace FinancesAppCommon.Serializer
{
    public class PrimitiveFieldDescription
    {
        /// <summary>
        /// When true, GetPrimitiveValue returns null and Value is ignored.
        /// </summary>
        private bool _isNull;
        private string _name;
        private string _value;
        private string _type;
        /// <summary>
        /// Set only for enum fields. It qualifies Type when the field no longer exists on the
        /// class.
        /// </summary>
        private string _assembly;
        /// <summary>
        /// Names the declaring class, which may be a base class of the owning object, so the field
        /// can be found through reflection on that class.
        /// </summary>
        private string _className;
        private string _classAssemblyName;

        public PrimitiveFieldDescription() { }

        public PrimitiveFieldDescription(string assembly, string type, string name, string value, bool isnull, string className, string classAssemblyName)
        {
            _assembly = assembly;
            _type = type;
            _name = name;
            _value = value;
            _isNull = isnull;
            _className = className;
            _classAssemblyName = classAssemblyName;
        }

        public bool IsNull
        {
            get { return _isNull; }
            set { _isNull = value; }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public string Assembly
        {
            get { return _assembly; }
            set { _assembly = value; }
        }
        public string ClassName
        {
            get { return _className; }
            set { _className = value; }
        }
        public string ClassAssemblyName
        {
            get { return _classAssemblyName; }
            set { _classAssemblyName = value; }
        }
    }
}
