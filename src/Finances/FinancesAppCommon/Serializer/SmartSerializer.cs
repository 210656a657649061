/*
 * Front end for turning object graphs into XML text and back. Serialization writes through an
 * ObjectToXml helper into a StringWriter and returns the text. Deserialization hands an
 * XmlDocument and a password to an XmlToObject helper, which shares the import mapper given here.
 * Both helpers receive this instance, and XmlToObject reports non-fatal problems through
 * OnErrorOccured. XmlToObject also uses the type utilities at the end of the class to unwrap
 * nullable field types and to compare stored type names with runtime types.
 */
using System;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;

namespace FinancesAppCommon.Serializer
{
    /// <summary>
    /// Provides serialization of objects into xml document. It serializes all byval fields
    /// (public and private) of objects. 
    /// The mix of handcoded and reflection approach is contrary to the general convention
    /// to serialize objects, once they are refactored.
    /// 
    /// Allowed types of byval fields: byval (all primitives), objects, nullable types, enums
    /// </summary>
    public class SmartSerializer
    {

        private ObjectToXml _objectToXmlImpl;
        private XmlToObject _xmlToObjectImpl;
        private IImportMapper _mapper;
        #region Events

        public delegate void ErrorOccuredEventHandler(object sender, ErrorOccuredEventArgs args);
        public event ErrorOccuredEventHandler ErrorOccured;

        #endregion

        /// <summary>
        /// Exposed through ObjectComparer. The mapper-only constructor fills it with an
        /// ObjectReferenceComparer.
        /// </summary>
        private IObjectComparer _objectComparer;
        
        /// <summary>
        /// Creates instance of the SmartSerializer.
        /// Defines ObjectComparer which is used to compare objects during
        /// object graph traversing.
        /// </summary>
        /// <param name="comparer">object comparer</param>
        public SmartSerializer(IObjectComparer comparer, IImportMapper mapper)
        {
            _objectComparer = comparer;
            _objectToXmlImpl = new ObjectToXml(this);
            _xmlToObjectImpl = new XmlToObject(this, mapper);
            _mapper = mapper;
        }

        /// <summary>
        /// Crates instance of the SmartSerializer,
        /// sets default object comparer.
        /// </summary>
        public SmartSerializer(IImportMapper mapper) : this (new ObjectReferenceComparer(), mapper)
        {
            
        }

        public string Serialize(object o, string password)
        {
            StringWriter sw = new StringWriter();

            this._objectToXmlImpl.GetXml(sw, o,password);

            return sw.ToString();
        }

        public string Serialize(object o)
        {
            StringWriter sw = new StringWriter();

            this._objectToXmlImpl.GetXml(sw, o);

            return sw.ToString();
        }

        /// <summary>
        /// XmlToObject compares this password with the document's password attribute when the
        /// document sets use_password. A mismatch throws InvalidPasswordException, and schema
        /// validation errors are rethrown.
        /// </summary>
        public Object Deserialize(XmlDocument doc, string password)
        {
            return _xmlToObjectImpl.GetObject(doc,password);
        }

        public IObjectComparer ObjectComparer
        {
            get { return _objectComparer; }
        }

        protected internal virtual void OnErrorOccured(ErrorOccuredEventArgs e)
        {
            // Reported problems do not stop deserialization; with no subscriber they are simply
            // dropped.
            if (this.ErrorOccured != null)
                this.ErrorOccured(this, e);
        }

        #region EventArgs Classes

        public class ErrorOccuredEventArgs
        {
            private string _errorDescription;

            public ErrorOccuredEventArgs(string errorDescription)
            {
                _errorDescription = errorDescription;
            }

            public string ErrorDescription
            {
                get { return _errorDescription; }
                set { _errorDescription = value; }
            }
        }

        #endregion



        #region Utillity

        /// <summary>
        /// True for Nullable&lt;T&gt; types such as int?, false for types such as int or string. A
        /// null type throws instead of returning false.
        /// </summary>
        internal bool IsNullable(Type type)
        {
            if (type != null)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                throw new Exception("IsNullable: Type is null");
            }
        }

        /// <summary>
        /// Unwraps Nullable&lt;T&gt; to T and reports this through isnullable: int? gives int with
        /// true, while int gives int with false. A null type gives null with false, and callers
        /// treat null as "field not found".
        /// </summary>
        internal Type GetFieldType(Type type, out bool isnullable)
        {
            isnullable = false;

            if (type != null)
            {
                try
                {
                    isnullable = this.IsNullable(type);

                    if (isnullable)
                    {                      
                        return type.GetGenericArguments()[0];
                    }
                    else
                    {
                        return type;
                    }
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        internal bool AreTypesEqual(Type type1, string type2)
        {
            if (type1 != null && type2 != null)
            {
                
                string type2Clean = Regex.Replace (type2, @"\d+\.\d+.\d+.\d+", "");
                string type1Clean = Regex.Replace(type1.FullName, @"\d+\.\d+.\d+.\d+", "");
                if (type1.Name.Equals(type2Clean) || type1Clean.Equals(type2Clean))
                    return true;
            }
            return false;
        }
        #endregion
    }
}
