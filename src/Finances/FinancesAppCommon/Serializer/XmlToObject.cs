/*
 * Rebuilds an object graph from an XML document. GetObject validates the document against
 * SerializedObject.xsd and then walks it with CreateObjectGraph, which dispatches on element
 * names. Objects and collections are created by reflection and registered under their key in
 * _guidMap. A field that references a key therefore reuses the built instance, or looks up the
 * top-level element with that key by XPath and builds it on the spot. Fields are set through the
 * declaring class recorded in the XML. The import mapper is told the file version, receives values
 * of fields that no longer exist, and is notified of each finished object.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Schema;
using System.IO;
using System.Globalization;
using FinancesAppCommon.Logging;
using FinancesAppCommon.Serializer.Exceptions;

namespace FinancesAppCommon.Serializer
{
    internal class XmlToObject
    {
        #region Private fields.

        /// <summary>
        /// Replaced by the validated document in GetObject. The XPath lookups for referenced
        /// objects search this document.
        /// </summary>
        private XmlDocument _document = new XmlDocument();
        private IImportMapper _importMapper;

        private IDictionary<object, Guid> _objectMap = new Dictionary<object, Guid>();
        /// <summary>
        /// Maps each object or collection key to its built instance, so shared references and
        /// repeated visits resolve to one instance per key.
        /// </summary>
        private IDictionary<string, object> _guidMap = new Dictionary<string, object>();

        /// <summary>
        /// Receives each object and collection as it is registered in _guidMap.
        /// </summary>
        private IList _objectList = new ArrayList();
        private XmlNamespaceManager _namespaceManager;
        /// <summary>
        /// Set from the root element's root_object_guid and used at the end of GetObject to pick
        /// the result out of _guidMap.
        /// </summary>
        private string _rootObjectGuid;

        private string _password="";
        private bool _usePassword = false;
        private SmartSerializer _serializer;
        #endregion

        public XmlToObject(SmartSerializer serializer, IImportMapper importMapper)
        {
            _serializer = serializer;
            _importMapper = importMapper;
            // The ns prefix is bound to the document namespace, because the XPath lookups address
            // namespaced elements.
            _namespaceManager = new XmlNamespaceManager(_document.NameTable);
            _namespaceManager.AddNamespace("ns", "http://galvifen.eu/serialized_object.xsd");
        }

        #region New methods - rewriting

        /// <summary>
        /// Passes an empty password. A document whose root sets use_password with a non-empty
        /// password then fails the check in CreateObjectGraph.
        /// </summary>
        public object GetObject(XmlDocument doc)
        {
            return GetObject(doc, "", false);
           
        }

        public object GetObject(XmlDocument doc, string password)
        {
            return GetObject(doc, password, true);

        }
        private object GetObject(XmlDocument doc, string password, bool usePassword)
        {
            // State lives in fields, so one instance handles one deserialization at a time, and
            // _guidMap keeps entries from earlier calls on the same instance.
            _password = password;
            _usePassword = usePassword;
            try
            {
                // Validation failures are logged and rethrown, so nothing is built from a document
                // that fails the schema.
                _document = ValidateXml(doc);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Xml validation error with message \"{0}\"", ex.Message));
                throw;
            }
           
            XmlNode rootNode = _document.DocumentElement;
            CreateObjectGraph(rootNode, null);
            // The dictionary indexer throws KeyNotFoundException if no element registered the root
            // key.
            return _guidMap[_rootObjectGuid];
        }



        private XmlDocument ValidateXml(XmlDocument doc)
        {
            

            // The schema file is read from the entry assembly's directory on every call. A missing
            // file makes FileStream throw, and GetObject logs and rethrows that exception like a
            // validation failure.
            using (FileStream fs = new FileStream(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "SerializedObject.xsd"), FileMode.Open, FileAccess.Read))
            {
                XmlSchema xsd = XmlSchema.Read(fs, new ValidationEventHandler(SchemaValidationEventHandler));
                doc.Schemas.Add(xsd);
                doc.Validate(new ValidationEventHandler(SchemaValidationEventHandler));

                 
                // Removing the schema keeps doc.Schemas from collecting another copy on later
                // calls. The same doc instance is returned.
                doc.Schemas.Remove(xsd);
                return doc;
                
            }

        }

        private void SchemaValidationEventHandler(object sender, ValidationEventArgs e)
        {
            // Only errors abort validation, by throwing out of doc.Validate; warnings are ignored.
            if (e.Severity == XmlSeverityType.Error)
            {
                throw new Exception(e.Message);
            }
        }


        /// <summary>
        /// Recursive walker in which ob is the owner for field elements. An object element's return
        /// value becomes the owner of its child field elements. Example: an object element with key
        /// A and a primitive_field child first creates A, then calls CreatePrimitive(field, A).
        /// </summary>
        private object CreateObjectGraph(XmlNode node, object ob)
        {
            object retVal=null;
            if (node.Name.Equals("object_graph"))
            {
                string password="";

                _rootObjectGuid = node.Attributes["root_object_guid"].Value;

                // A missing password attribute counts as an empty password.
                password = (node.Attributes["password"] != null) ? node.Attributes["password"].Value : "";

                bool usePassword = false;
                if (node.Attributes["use_password"] != null)
                {
                    
                    // An unparsable use_password value leaves usePassword false, which switches
                    // the password check off.
                    try
                    {
                       usePassword = bool.Parse(node.Attributes["use_password"].Value);
                    }
                    catch
                    {
                    }
                }

                // The check is driven by the document's use_password flag, not by which GetObject
                // overload the caller used.
                if (usePassword && _password != password)
                {
                    throw new InvalidPasswordException();
                }


                // The mapper learns the file version before any child element is processed. Null
                // tells the mapper that no version was written.
                if (node.Attributes["fileVersion"] != null)
                {
                    _importMapper.SetImportFileVersion(node.Attributes["fileVersion"].Value);
                }
                else
                {
                    _importMapper.SetImportFileVersion(null);
                }
            }
            else if (node.Name.Equals("object"))
            {
                retVal = CreateObject(node);
                // CreateObject returns null both when its key was already built and when creation
                // failed. Returning here skips the field children, so an instance built earlier
                // through a reference is not filled or announced again.
                if (retVal == null) return null;

            }
            else if (node.Name.Equals("object_collection"))
            {
                retVal = CreateObjectCollection(node);
                // A collection fills itself from its own children, so this return skips the child
                // walk and the ObjectDeserialized call.
                return retVal;
            }
            else if (node.Name.Equals("primitive_field"))
            {
                CreatePrimitive(node, ob);
            }
            else if (node.Name.Equals("complex_field"))
            {
                CreateComplex(node, ob);
            }
            else if (node.Name.Equals("collection_field"))
            {
                CreateCollection(node, ob);
            }
            else if (node.Name.Equals("enum_field"))
            {
                CreateEnum(node, ob);
            }

            

            // For an object, each child gets the new instance as its owner; for the root and for
            // field elements, retVal is null.
            foreach (XmlNode childNode in node.ChildNodes)
            {
                CreateObjectGraph(childNode, retVal);
            }

            // Runs after every field is set, and after any objects those fields referenced were
            // built, so the mapper sees a filled-in instance.
            if (retVal != null)
                _importMapper.ObjectDeserialized(retVal);

            return retVal;
        }

        /// <summary>
        /// Builds a collection once per key and returns null if the key is already in _guidMap;
        /// callers look up existing keys first. Arrays are gathered in an ArrayList and copied into
        /// a typed array. Other collection types are created with their parameterless constructor
        /// and filled through IList.
        /// </summary>
        public object CreateObjectCollection(XmlNode node)
        {
            object ob=null;
            string objectType = node.Attributes["type"].Value;

            string assemblyName = node.Attributes["assembly_name"].Value;
            string objectKey = node.Attributes["key"].Value;

            //CHECK IF OBJECT ALREADY CREATED
            if (!IsObjectInGuidMap(objectKey))
            {                
                Assembly assembly = Assembly.Load(assemblyName);                    
                Type collectionType = assembly.GetType(objectType);
                // The element type comes from dropping "[]": "MyNs.Item[]" resolves MyNs.Item from
                // the same assembly.
                Type elementType = assembly.GetType (objectType.Replace("[]", ""));

                if (collectionType != null && collectionType.IsArray)
                {
                    ArrayList list = new ArrayList();

                    
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        if (childNode.Name.Equals("collection_primitive_field"))
                        {
                            
                            CreateCollectionPrimitive(childNode, list);
                            
                        }
                        else if (childNode.Name.Equals("collection_complex_field")) //OBJEKTI
                        {
                            CreateCollectionComplex(childNode, list);
                        
                        }
                        else if (childNode.Name.Equals("collection_enum_field")) 
                        {
                            CreateCollectionEnum(childNode, list);

                        }
                    }
                    // Builds, for example, an Item[] from the gathered values; each value must be
                    // assignable to the element type.
                    ob = list.ToArray(elementType);
                }
                else
                {
                    // Non-array collections must implement IList, because the child handlers cast
                    // ob to IList. CreateInstance returns null for an unknown type name, which
                    // leads to the throw below.
                    ob = assembly.CreateInstance(objectType);
                    if (ob == null)
                    {
                        throw new Exception("Can not create object of type " + objectType);
                    }

                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        if (childNode.Name.Equals("collection_primitive_field"))
                        {
                            CreateCollectionPrimitive(childNode, ob);
                        }  
                        else if (childNode.Name.Equals("collection_complex_field"))
                        {
                            CreateCollectionComplex(childNode, ob);
                        }
                        else if (childNode.Name.Equals("collection_enum_field"))
                        {
                            CreateCollectionEnum(childNode, ob);
                        }
                    }

                }
                    

                    // Unlike CreateObject, a collection is registered only after its items are
                    // built.
                    InsertObjectIntoGuidMap(ob, objectKey);
                    _objectList.Add(ob);
                }
            

          return ob;

        }

        /// <summary>
        /// Creates an object with its parameterless constructor and registers it before any of its
        /// fields are processed. Fields of nested objects that point back to it therefore find the
        /// same instance in _guidMap.
        /// </summary>
        public object CreateObject(XmlNode node)
        {

            object ob=null;
            
            string objectType = node.Attributes["type"].Value;
            
            string assemblyName = node.Attributes["assembly_name"].Value;
            string objectKey = node.Attributes["key"].Value;
            
            //CHECK IF OBJECT ALREADY CREATED

                if (!IsObjectInGuidMap(objectKey))
                {
                    Assembly assembly = Assembly.Load(assemblyName);
                    
                    try
                    {
                        // For an unknown type name this gives null, and that null is registered
                        // under the key, so later references also resolve to null. A throwing
                        // constructor instead raises ErrorOccured and leaves the key unregistered.
                        ob = assembly.CreateInstance(objectType);
                        InsertObjectIntoGuidMap(ob, objectKey);
                        _objectList.Add(ob);
                    }
                    catch (Exception)
                    {
                        _serializer.OnErrorOccured(new SmartSerializer.ErrorOccuredEventArgs("Cannot create instance of a type: " + objectType));
                    }
                   
                }
               

                return ob;

           
        }

        private void CreatePrimitive(XmlNode node, object ob)
        {
            
            PrimitiveFieldDescription pfd = new PrimitiveFieldDescription();
            
            // Missing attributes default to empty strings. isnull counts only the exact lowercase
            // text "true".
            pfd.Name = node.Attributes["name"] != null ? node.Attributes["name"].Value : "";
            pfd.Type = node.Attributes["type"] != null ? node.Attributes["type"].Value : "";
            pfd.Value = node.Attributes["value"] != null ? node.Attributes["value"].Value : "";
            pfd.IsNull = node.Attributes["isnull"] != null ? node.Attributes["isnull"].Value == "true" : false;
            pfd.ClassName = node.Attributes["class_name"] != null ? node.Attributes["class_name"].Value : "";
            pfd.ClassAssemblyName = node.Attributes["class_assembly_name"] != null ? node.Attributes["class_assembly_name"].Value : "";
            
            SetPrimitiveFieldValue(ob, pfd);
        }

        private void CreateCollectionPrimitive(XmlNode node, object ob)
        {
            PrimitiveFieldDescription pfd = new PrimitiveFieldDescription();

            pfd.Name = node.Attributes["name"] != null ? node.Attributes["name"].Value : "";
            pfd.Type = node.Attributes["type"] != null ? node.Attributes["type"].Value : "";
            pfd.Value = node.Attributes["value"] != null ? node.Attributes["value"].Value : "";
            pfd.IsNull = node.Attributes["isnull"] != null ? node.Attributes["isnull"].Value == "true" : false;

            // Type.GetType needs an assembly-qualified name except for core types such as
            // System.Int32. If the type cannot be resolved, the element is dropped and the list
            // ends up shorter.
            Type fieldType = Type.GetType(pfd.Type);

            if (fieldType != null)
            {
                bool nullable;
                Type t = _serializer.GetFieldType(fieldType, out nullable);
                // A Nullable<T> element type is parsed as T; isnull gives a null entry.
                object o = GetPrimitiveValue(t, pfd);

                ((IList)ob).Add(o);
               
            }
        }

        /// <summary>
        /// Resolves a collection field in this order: isnull gives null, an already-built key
        /// reuses that instance, and otherwise the top-level object_collection with that key is
        /// built now. If no element matches, the value stays null and null is still written to the
        /// field.
        /// </summary>
        private void CreateCollection(XmlNode node, object ob)
        {
          
            string name = node.Attributes["name"].Value;
            string objectKey = node.Attributes["object_key"]!=null ? node.Attributes["object_key"].Value : "";
            string type = node.Attributes["type"].Value;
            string className = node.Attributes["class_name"].Value;
            string classAssemblyName = node.Attributes["class_assembly_name"].Value;

            object value=null;

            if (node.Attributes["isnull"] != null && node.Attributes["isnull"].Value == "true")
            {
                value=null;
            }
            else if (IsObjectInGuidMap(objectKey))
            {
                value = GetObjectFromGuidMap(objectKey);
            }

            else
            {

                XmlNode childNode = _document.SelectSingleNode("ns:object_graph/ns:object_collection[@key='" + objectKey + "']", _namespaceManager);
                if (childNode != null)
                {
                    value = CreateObjectGraph(childNode, ob);
                }
            }

            // The field is looked up on the declaring class named in the XML rather than on ob's
            // type, because GetField with non-public flags does not return private fields declared
            // in base classes.
            Assembly assembly = Assembly.Load(classAssemblyName);
            
            Type classType = assembly.GetType(className);
            SetFieldValue(classType, ob, name, type, value);

        }

        /// <summary>
        /// Same resolution as CreateCollection, but the lookup targets top-level object elements.
        /// </summary>
        private void CreateComplex(XmlNode node, object ob)
        {

            string name = node.Attributes["name"].Value;
            string objectKey = node.Attributes["object_key"] != null ? node.Attributes["object_key"].Value : "";
            string type = node.Attributes["type"].Value;
            string className = node.Attributes["class_name"].Value;
            string classAssemblyName = node.Attributes["class_assembly_name"].Value;

            object value=null;

            if (node.Attributes["isnull"] != null && node.Attributes["isnull"].Value == "true")
            {
                value = null;
            }
            else if (IsObjectInGuidMap(objectKey))
            {
                value = GetObjectFromGuidMap(objectKey);
            }
            else
            {
                XmlNode childNode = _document.SelectSingleNode("ns:object_graph/ns:object[@key='" + objectKey + "']", _namespaceManager);
                if (childNode != null)
                {
                    // Building the referenced object recurses into its own fields before this
                    // field is set, so nested graphs are completed depth first.
                    value = CreateObjectGraph(childNode, ob);
                }
            }


            Assembly assembly = Assembly.Load(classAssemblyName);
            
            Type classType = assembly.GetType(className);
            SetFieldValue(classType, ob, name, type, value);
        }

        /// <summary>
        /// Adds the resolved element to ob through IList, nulls included, so null entries keep
        /// their place in the collection.
        /// </summary>
        private void CreateCollectionComplex(XmlNode node, object ob)
        {


            string objectKey = node.Attributes["object_key"] != null ? node.Attributes["object_key"].Value : "";
            string type = node.Attributes["type"].Value;


            object value = null;

            if (node.Attributes["isnull"] != null && node.Attributes["isnull"].Value == "true")
            {
                value = null;
            }
            else if (IsObjectInGuidMap(objectKey))
            {
                value = GetObjectFromGuidMap(objectKey);
            }
            else
            {
                XmlNode childNode = _document.SelectSingleNode("ns:object_graph/ns:object[@key='" + objectKey + "']", _namespaceManager);
                if (childNode != null)
                {
                    value = CreateObjectGraph(childNode, ob);
                }
            }        
            ((IList)ob).Add(value);
        }

        /// <summary>
        /// Like CreatePrimitive, but it also reads assembly_name, which SetPrimitiveFieldValue uses
        /// to resolve the stored enum type when the field no longer exists. Here isnull ignores
        /// case.
        /// </summary>
        private void CreateEnum(XmlNode node, object ob)
        {
            PrimitiveFieldDescription pfd = new PrimitiveFieldDescription();

            pfd.Name = node.Attributes["name"] != null ? node.Attributes["name"].Value : "";
            pfd.Type = node.Attributes["type"] != null ? node.Attributes["type"].Value : "";
            pfd.Value = node.Attributes["value"] != null ? node.Attributes["value"].Value : "";
            pfd.Assembly = node.Attributes["assembly_name"] != null ? node.Attributes["assembly_name"].Value : "";
            pfd.IsNull = node.Attributes["isnull"] != null ? node.Attributes["isnull"].Value.Equals("true", StringComparison.OrdinalIgnoreCase) : false;
            pfd.ClassName = node.Attributes["class_name"] != null ? node.Attributes["class_name"].Value : "";
            pfd.ClassAssemblyName = node.Attributes["class_assembly_name"] != null ? node.Attributes["class_assembly_name"].Value : "";

            

            this.SetPrimitiveFieldValue(ob, pfd);

        }

        private void CreateCollectionEnum(XmlNode node, object ob)
        {
            PrimitiveFieldDescription pfd = new PrimitiveFieldDescription();

            pfd.Type = node.Attributes["type"] != null ? node.Attributes["type"].Value : "";
            pfd.Value = node.Attributes["value"] != null ? node.Attributes["value"].Value : "";
            pfd.Assembly = node.Attributes["assembly_name"] != null ? node.Attributes["assembly_name"].Value : "";
            pfd.IsNull = node.Attributes["isnull"] != null ? node.Attributes["isnull"].Value.Equals("true", StringComparison.OrdinalIgnoreCase) : false;

            // The enum type is resolved in the named assembly; if it cannot be resolved, the
            // element is dropped.
            Assembly assembly = Assembly.Load(pfd.Assembly);

            Type fieldType = assembly.GetType (pfd.Type);

            if (fieldType != null)
            {
                bool nullable;
                Type t = _serializer.GetFieldType(fieldType, out nullable);
                object o = GetPrimitiveValue(t, pfd);

                ((IList)ob).Add(o);

            }


        }

        #region Utillity for the new methods

        /// <summary>
        /// Sets the field only when its type, with Nullable&lt;T&gt; unwrapped, matches the stored
        /// type name according to AreTypesEqual. A mismatch raises ErrorOccured and leaves the
        /// field unchanged, and a missing field is skipped without a report. Example: an int? field
        /// with stored type "System.Int32" matches and receives the boxed value.
        /// </summary>
        private void SetFieldValue(Type classType, object ob, string fieldName, string type, object value)
        {
            FieldInfo fieldInfo = classType.GetField(fieldName, Constants.FIELD_BINDING_FLAGS);

            if (fieldInfo != null)
            {
                Type t;
                bool isNullable;

                t = _serializer.GetFieldType(fieldInfo.FieldType, out isNullable);

                //if types are same set the value to the field 
                if (_serializer.AreTypesEqual(t, type))
                {
                    fieldInfo.SetValue(ob, value);

                    return;
                }
                else
                {
                    _serializer.OnErrorOccured(new SmartSerializer.ErrorOccuredEventArgs("Field " + fieldName + " and imported field have different types. (" 
                                                                        + fieldInfo.FieldType.FullName + " != " + (value != null ? value.GetType().FullName : "null") + ")"));
                }
            }
            
        }

        /// <summary>
        /// Returns the declared type of a non-public instance field, or null when the class or the
        /// field is missing.
        /// </summary>
        private Type GetFieldType(Type classType, string fieldName)
        {
            if (classType != null)
            {

                FieldInfo fieldInfo = classType.GetField(fieldName, Constants.FIELD_BINDING_FLAGS);
                        
                if (fieldInfo != null)
                {
                    return fieldInfo.FieldType;
                }
            }

            return null;
           
        }

        /// <summary>
        /// Parses value and creates primitive type.
        /// </summary>
        private object GetPrimitiveValue(Type fieldType, PrimitiveFieldDescription pfd)
        {
            // The isnull flag takes precedence over any value text.
            if (pfd.IsNull) return null;
            
            if (fieldType.Equals(typeof(DateTime)))
            {
                // Timestamps must match DATE_FORMAT exactly under the invariant culture; otherwise
                // FormatException propagates.
                return DateTime.ParseExact(pfd.Value, Constants.DATE_FORMAT, CultureInfo.InvariantCulture);
            }
            else if (fieldType.IsEnum)
            {
                try
                {
                    // Accepts member names or numeric text. A name the enum no longer has falls
                    // back to the enum's zero value.
                    return Enum.Parse(fieldType, pfd.Value);
                }
                catch (Exception)
                {
                    return Activator.CreateInstance(fieldType);
                }
            }
            else if (fieldType.Equals(typeof(string)))
            {
                return pfd.Value;
            }
            else if (fieldType.Equals(typeof(decimal)))
            {
                // Decimals use '.' as the separator whatever the current culture, so "12.50"
                // parses to 12.50m.
                NumberFormatInfo nfi = new NumberFormatInfo();
                nfi.NumberDecimalSeparator = ".";
                return Convert.ToDecimal(pfd.Value, nfi);
                
            }

            else if (IsArrayOfByte(fieldType))
            {
                
                string value=pfd.Value;
                // Byte arrays are stored as Base64; an empty value yields an empty array.
                return Convert.FromBase64CharArray(value.ToCharArray(), 0, value.Length);
            }
            else
            {
                
                  // The remaining types go through a Parse method found by reflection, so
                  // System.Int32 with "42" gives 42. A default instance is created first only as
                  // the invocation target. A failure in either step raises ErrorOccured and
                  // returns null.
                  object t = null;
                    try
                    {
                        t = Activator.CreateInstance(fieldType);
                    }
                    catch (Exception)
                    {
                        _serializer.OnErrorOccured(new SmartSerializer.ErrorOccuredEventArgs("Cannot create instance of a type: " + fieldType));
                        return null;
                    }

                    try
                    {
                        return fieldType.InvokeMember("Parse", BindingFlags.Default | BindingFlags.InvokeMethod, null, t, new object[] { pfd.Value });
                    }
                    catch (Exception )
                    {
                        _serializer.OnErrorOccured(new SmartSerializer.ErrorOccuredEventArgs("Cannot parse value: " + t.ToString()));
                        return null;
                    }
            }
        }

        /// <summary>
        /// Finds the field on the declaring class and compares its unwrapped type with the stored
        /// type. If the class or the field cannot be found, the value goes to the import mapper
        /// instead. The mapper gets the value parsed with the stored type, assembly-qualified when
        /// assembly_name was given, or the raw text if that type cannot be resolved. Matching types
        /// are parsed against the field's type and set; differing types raise ErrorOccured.
        /// </summary>
        private void SetPrimitiveFieldValue(object ob, PrimitiveFieldDescription pfd)
        {

            Assembly assembly = Assembly.Load(pfd.ClassAssemblyName);

            Type t = assembly.GetType (pfd.ClassName);
            bool isnullable = false;
            try
            {
                Type oldFieldType = _serializer.GetFieldType(GetFieldType(t, pfd.Name), out isnullable);

                if (oldFieldType == null)
                {
                    Type oldType = Type.GetType(string.IsNullOrEmpty(pfd.Assembly) ? pfd.Type : pfd.Type + ", " + pfd.Assembly);
                    _importMapper.PrimitiveFieldNotFound(pfd.Name, oldType != null ? GetPrimitiveValue(oldType, pfd) : pfd.Value, ob);
                }
                else if (_serializer.AreTypesEqual(oldFieldType, pfd.Type))
                {
                    SetFieldValue(t, ob, pfd.Name, pfd.Type, GetPrimitiveValue(oldFieldType, pfd));
                }
                else
                {
                    _serializer.OnErrorOccured(new SmartSerializer.ErrorOccuredEventArgs("Field " + pfd.Name + " and imported field have different types. ("
                                                                        + (oldFieldType != null ? oldFieldType.Name : "null") + " != " + pfd.Type + ")"));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion
        
        /// <summary>
        /// Returns the guid of the object from class _objectMap. If object
        /// with provided hashcode is not found, returns null
        /// </summary>
        public void GetGuidFromObjectMap(object o, out Guid? guid)
        {
            if (_objectMap.ContainsKey(o.GetHashCode()))
            {
                guid = _objectMap[o.GetHashCode()];
                return;
            }

            guid = null;
        }

        /// <summary>
        /// Returns null for unknown keys, the same result as a key registered with null.
        /// </summary>
        private object GetObjectFromGuidMap(string guid)
        {
            if (_guidMap.ContainsKey(guid))
            {
                return _guidMap[guid];
            }

            return null;
        }

        private void InsertObjectIntoGuidMap(object o, string guid)
        {
            // Dictionary.Add throws on a duplicate key, so callers check IsObjectInGuidMap first.
            _guidMap.Add(guid , o);
        }

        private bool IsObjectInGuidMap(string guid)
        {
            return _guidMap.ContainsKey(guid);   
        }

        private bool IsArrayOfByte(Type type)
        {
            // HasElementType is true for arrays, pointers and by-ref types; byte[] returns true,
            // int[] returns false.
            if (type.HasElementType)
            {
                if (type.GetElementType() == typeof(byte))
                {
                    return true;
                }
            }
           

            return false;
        }
        #endregion

    }
}
