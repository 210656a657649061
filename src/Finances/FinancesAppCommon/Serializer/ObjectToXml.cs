/*
 * Turns an object and everything it references into XML by reflection. GetXml creates an
 * object_graph element. CreateObject then writes each reachable object as a flat child of that
 * element, with a new Guid key. CreateField turns each non-null field or element into a primitive,
 * enum, complex or collection entry; complex and collection entries hold only the object_key of an
 * object element written elsewhere under object_graph. _objectMap matches objects by reference, so
 * an object reached twice is written once and then referred to by key. _document and _objectMap
 * belong to the instance and keep what they gather, so one instance builds one graph.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.IO;

namespace FinancesAppCommon.Serializer
{
    class ObjectToXml
    {
        /// <summary>
        /// Supplies GetFieldType, whose result decides which kind of entry CreateField writes for a
        /// value.
        /// </summary>
        private SmartSerializer _serializer;

        public ObjectToXml(SmartSerializer serializer)
        {
            _serializer = serializer;
        }

        /// <summary>
        /// Holds the graph being built; nested objects are appended to its DocumentElement, so
        /// GetXml must append the object_graph root before creating any object.
        /// </summary>
        private XmlDocument _document = new XmlDocument();
        /// <summary>
        /// Keys are compared by reference identity, so two distinct objects that compare equal get
        /// separate entries, while one object reached twice, including through a cycle, keeps a
        /// single key.
        /// </summary>
        private IDictionary<object, Guid> _objectMap = new Dictionary<object,Guid>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Writes the graph with use_password set to true and the given password stored as the
        /// password attribute.
        /// </summary>
        public void GetXml(TextWriter writer, object ob, string password)
        {
            GetXml(writer, ob, password, true);
        }

        /// <summary>
        /// Writes the graph with an empty password and use_password set to false.
        /// </summary>
        public void GetXml(TextWriter writer, object ob)
        {
            GetXml(writer, ob, "", false);
        }

        private void GetXml(TextWriter writer, object ob, string password, bool usePassword)
        {
            // Wraps the caller's writer; the built content reaches it only through the WriteTo
            // call near the end.
            XmlWriter textWriter = new XmlTextWriter(writer);
            textWriter.WriteStartDocument();
            Type type = ob.GetType();

            XmlNode objectGraph = _document.CreateElement("object_graph");
            _document.AppendChild(objectGraph);

            //Создать атрибут
            XmlAttribute xmlnsAttribute = _document.CreateAttribute("xmlns");
            xmlnsAttribute.Value = "http://galvifen.eu/serialized_object.xsd";
            objectGraph.Attributes.Append(xmlnsAttribute);


            //Создать корневой объект
            Guid? rootGuid = CreateObject(objectGraph, ob);

            //Создать дополнительные атрибуты
            XmlAttribute guidAttribute = _document.CreateAttribute("root_object_guid");
            // Marks which object child is the root; CreateObject returns null for a
            // NonSerializedAttribute type or an unsupported collection such as a Dictionary, and
            // the attribute is then empty.
            guidAttribute.Value = rootGuid.HasValue ? rootGuid.ToString() : ""; 
            objectGraph.Attributes.Append(guidAttribute);

            XmlAttribute passwordAttribute = _document.CreateAttribute("password");
            passwordAttribute.Value = password != null ? password : ""; 
            objectGraph.Attributes.Append(passwordAttribute);

            XmlAttribute usePasswordAttribute = _document.CreateAttribute("use_password");
            // bool.ToString gives "True" or "False", so lowering yields "true" or "false".
            usePasswordAttribute.Value = usePassword.ToString().ToLower();
            objectGraph.Attributes.Append(usePasswordAttribute);

            XmlAttribute fileVersionAttribute = _document.CreateAttribute("fileVersion");
            // Stamps the version of the process's entry assembly, not the version of the assembly
            // that holds the serialized types.
            fileVersionAttribute.Value = Assembly.GetEntryAssembly().GetName().Version.ToString(); 
            objectGraph.Attributes.Append(fileVersionAttribute);

            // Only the object_graph element is written, after every object and all root attributes
            // are in place.
            objectGraph.WriteTo(textWriter);
            textWriter.WriteEndDocument();
        }

        /// <summary>
        /// Создает объект, помещая его описание в элемент parentNode
        /// </summary>
        /// <returns>Если ob - коллекция, которая не поддерживается, возвращается null</returns>
        private Guid? CreateObject(XmlNode parentNode, object ob)
        {
            Type oType = ob.GetType();
            
            // A type marked with NonSerializedAttribute, directly or through inheritance, gets no
            // element and no key, and the caller receives null.
            if (oType.GetCustomAttributes(typeof(NonSerializedAttribute), true).Length > 0) return null;
            
            Guid objectGuid = Guid.NewGuid();
            ClassDescription classDescription = new ClassDescription(oType.Assembly.GetName().Name, oType.Name);
            
            XmlNode objectNode = null;

            //Collection that is not supported
            if (!IsSupportedCollection(oType) && IsCollection(oType))
            {
                // Collections that are neither arrays nor IList, for example a Dictionary, are
                // left out entirely.
                return null;
            }

            //Array and IList objects
            if (IsSupportedCollection(oType))
            {
                // Arrays and IList types, except byte arrays, become object_collection elements
                // whose children are unnamed entries, one per non-null element.
                objectNode = _document.CreateElement("object_collection");

                XmlAttribute oCollectionTypeAttribute = _document.CreateAttribute("type");
                oCollectionTypeAttribute.Value = oType.FullName;
                objectNode.Attributes.Append(oCollectionTypeAttribute);
            }
            else
            {
                objectNode = _document.CreateElement("object");

                XmlAttribute oTypeAttribute = _document.CreateAttribute("type");
                oTypeAttribute.Value = oType.FullName;
                objectNode.Attributes.Append(oTypeAttribute);
            }

            parentNode.AppendChild(objectNode);

            // The key is registered before fields or elements are walked, so a back reference to
            // this object met during the walk finds the key instead of recursing again.
            _objectMap[ob] = objectGuid;
            
            XmlAttribute oAssemblyAttribute = _document.CreateAttribute("assembly_name");
            oAssemblyAttribute.Value = oType.Assembly.GetName().Name;
            objectNode.Attributes.Append(oAssemblyAttribute);

            XmlAttribute oKeyAttribute = _document.CreateAttribute("key");
            oKeyAttribute.Value = objectGuid.ToString();
            objectNode.Attributes.Append(oKeyAttribute);

            if (oType.IsArray)
            {
                // Null elements are skipped, so entries keep their order but not their index: [a,
                // null, b] yields two entries, for a and b.
                int length = ((Array)ob).GetLength(0);
                for (int i = 0; i < length; i++)
                {
                    object obj = ((Array)ob).GetValue(i);
                    if (obj != null)
                    {
                        // Each element passes its runtime type rather than the array's element
                        // type, so an object[] holding an int still writes a primitive entry.
                        CreateField(objectNode, oType, obj, obj.GetType(), "");
                    }
                }
            }
            else if (IsSupportedCollection(oType))
            {
                int count = ((IList)ob).Count;
                
                for (int i = 0; i < count; i++)
                {
                    object obj = ((IList)ob)[i];
                    if (obj != null)
                    {
                        CreateField(objectNode, oType, obj, obj.GetType(), "");
                    }
                }
            }
            else while (!oType.Equals(typeof(object)))
            {
                // Walks from the concrete type up through each base type, stopping before
                // System.Object. The flags come from Constants, and oType is passed as classType,
                // so each entry names the class level at which its field was found.
                FieldInfo[] fields = oType.GetFields(Constants.FIELD_BINDING_FLAGS);
                foreach (FieldInfo field in fields)
                {
                    // Fields marked NonSerialized are skipped, and so are fields whose value is
                    // null; neither leaves any entry at all.
                    if (field.GetCustomAttributes(typeof(NonSerializedAttribute), true).Length > 0) continue;

                    object obj = field.GetValue(ob);
                    if (obj != null)
                    {
                        // Fields pass their declared type, so the simple and enum checks in
                        // CreateField follow the field's type, while the collection checks look at
                        // the runtime value.
                        CreateField(objectNode, oType, obj, field.FieldType, field.Name);
                    }
                }
                oType = oType.BaseType;
            }

            return objectGuid;
        }

        /// <summary>
        /// Chooses the entry kind from the type that GetFieldType returns and from the runtime type
        /// of value. It uses the collection variant of an entry whenever parentNode is an
        /// object_collection element.
        /// </summary>
        private void CreateField(XmlNode parentNode, Type classType, object value, Type type, string name)
        {
            bool isNullable;
            Type t = _serializer.GetFieldType(type, out isNullable);

            // Simple types and byte arrays are written inline as text; a byte[] lands here and not
            // in the collection branch, because IsSupportedCollection excludes it.
            if (IsSimplyFieldType(t) || IsArrayOfByte(type))
            {
                if (parentNode.Name.Equals("object_collection"))
                {
                    CreateCollectionPrimitiveField(parentNode, classType, value, t);
                }
                else
                    CreatePrimitiveField(parentNode, classType, value, t, name);
            }
            else if (t.IsEnum && !IsSupportedCollection(value.GetType()))
            {
                // Enums are written inline by name; checking the runtime type keeps a collection
                // value from being treated as an enum.
                if (parentNode.Name.Equals("object_collection"))
                {
                    CreateCollectionEnumField(parentNode, value, t);
                }
                else
                    CreateEnumField(parentNode, classType, value, t, name);
            }
            else if (!IsCollection(value.GetType()) || IsSupportedCollection(value.GetType()))
            {
                // Reference values end up here. An object already in _objectMap reuses its key;
                // otherwise CreateObject writes it as a new sibling under the document root, not
                // inside parentNode. Values that are unsupported collections match no branch and
                // leave no entry.
                Guid? objectKey = null;
                if (value != null)
                {
                    GetGuidFromObjectMap(value, out objectKey);

                    if (!objectKey.HasValue)
                    {
                        objectKey = CreateObject(_document.DocumentElement, value);
                    }
                }
                
                // A supported collection becomes a collection_field even inside another
                // collection, where its name is empty.
                if (IsSupportedCollection(value.GetType()))
                {
                    //Это коллекция
                    CreateCollectionField(parentNode, classType, value, name, t, objectKey);
                }
                else if (parentNode.Name.Equals("object_collection"))
                {
                    //Это поле Complex-type, находящееся в поле Array
                    CreateCollectionComplexField(parentNode, value, name, t, objectKey); 
                }
                else
                {
                    //Это просто поле Complex-type
                    CreateComplexField(parentNode, classType, value, name, t, objectKey);
                }
            }
        }

        /// <summary>
        /// Создает запись для поля - коллекции: все необходимые атрибуты, ссылку на ключ объекта, находящегося в коллекции.
        /// xml обертка поля сзодержит ссылки (ключи объектов) на сами объекты, которые объявлены внутри object_graph
        /// </summary>
        private void CreateCollectionField(XmlNode parent, Type classType, object value, string name, Type t, Guid? objectKey)
        {
            // The entry holds no data itself, only the declaring class and the key of the
            // object_collection element that CreateObject wrote.
            XmlNode collectionFieldNode = _document.CreateElement("collection_field");
            XmlAttribute nameAttribute = _document.CreateAttribute("name");
            nameAttribute.Value = name;
            collectionFieldNode.Attributes.Append(nameAttribute);

            if (value != null)
            {
                nameAttribute = _document.CreateAttribute("object_key");
                // objectKey must have a value whenever value is non-null, since reading .Value on
                // an empty Guid? throws.
                nameAttribute.Value = objectKey.Value.ToString();
                collectionFieldNode.Attributes.Append(nameAttribute);
            }

            nameAttribute = _document.CreateAttribute("type");
            nameAttribute.Value = t.FullName;
            collectionFieldNode.Attributes.Append(nameAttribute);
            
            if (value == null)
            {
                nameAttribute = _document.CreateAttribute("isnull");
                nameAttribute.Value = "true";
                collectionFieldNode.Attributes.Append(nameAttribute);
            }

            nameAttribute = _document.CreateAttribute("class_name");
            nameAttribute.Value = classType.FullName;
            collectionFieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("class_assembly_name");
            nameAttribute.Value = classType.Assembly.GetName().Name;
            collectionFieldNode.Attributes.Append(nameAttribute);

            parent.AppendChild(collectionFieldNode);
        }

        /// <summary>
        /// Получить ключ оьбекта из objectMap, иначе null
        /// </summary>
        public void GetGuidFromObjectMap(object o, out Guid? guid)
        {
            // Returns null for any object not yet written; CreateField relies on this to decide
            // whether to call CreateObject.
            if (_objectMap.ContainsKey(o))
            {
                guid = _objectMap[o];
            }
            else guid = null;
        }

        /// <summary>
        /// Создает запись поля типа Enum
        /// </summary>
        private void CreateEnumField(XmlNode parent, Type classType, object value, Type type, string name)
        {
            XmlNode enumFieldNode = _document.CreateElement("enum_field");
            XmlAttribute nameAttribute = _document.CreateAttribute("name");
            nameAttribute.Value = name;
            enumFieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("value");
            // Enum.ToString gives the member name, so Color.Red becomes "Red". A value with no
            // named member becomes its number, and a Flags combination becomes names joined by
            // commas.
            nameAttribute.Value = value.ToString();
            enumFieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("assembly_name");
            nameAttribute.Value = type.Assembly.GetName().Name;
            enumFieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("type");
            nameAttribute.Value = type.FullName;
            enumFieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("class_name");
            nameAttribute.Value = classType.FullName;
            enumFieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("class_assembly_name");
            nameAttribute.Value = classType.Assembly.GetName().Name;
            enumFieldNode.Attributes.Append(nameAttribute);

            parent.AppendChild(enumFieldNode);
        }

        /// <summary>
        /// Создает запись поля типа Enum, находящегося в поле Array
        /// </summary>
        private void CreateCollectionEnumField(XmlNode parent, object ob, Type type)
        {
            // Unlike enum_field, this entry has no name, class_name or class_assembly_name, since
            // a collection element has no field or declaring class.
            XmlNode enumFieldNode = _document.CreateElement("collection_enum_field");

            XmlAttribute nameAttribute = _document.CreateAttribute("value");
            nameAttribute.Value = ob.ToString();
            enumFieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("assembly_name");
            nameAttribute.Value = type.Assembly.GetName().Name;
            enumFieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("type");
            nameAttribute.Value = type.FullName;
            enumFieldNode.Attributes.Append(nameAttribute);

            parent.AppendChild(enumFieldNode);
        }

        /// <summary>
        /// Создает запись о классе и ссылку на его объект(тэг <object/>) в поле типа Complex-type
        /// </summary>
        private void CreateComplexField(XmlNode parent, Type classType, object value, string name, Type t, Guid? objectKey)
        {
            // Used for a non-collection object held in a field; the object's own data is in its
            // object element under object_graph, matched through object_key.
            XmlNode complexFieldNode = _document.CreateElement("complex_field");
            XmlAttribute nameAttribute = _document.CreateAttribute("name");
            nameAttribute.Value = name;
            complexFieldNode.Attributes.Append(nameAttribute);

            //Если параметр не равен null:
            if (value != null)
            {
                nameAttribute = _document.CreateAttribute("object_key");
                nameAttribute.Value = objectKey.Value.ToString();
                complexFieldNode.Attributes.Append(nameAttribute);
            }

            nameAttribute = _document.CreateAttribute("type");
            nameAttribute.Value = t.FullName;
            complexFieldNode.Attributes.Append(nameAttribute);

            //Если равен null: 
            if (value == null)
            {
                nameAttribute = _document.CreateAttribute("isnull");
                nameAttribute.Value = "true";
                complexFieldNode.Attributes.Append(nameAttribute);
            }

            nameAttribute = _document.CreateAttribute("class_name");
            nameAttribute.Value = classType.FullName;
            complexFieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("class_assembly_name");
            nameAttribute.Value = classType.Assembly.GetName().Name;
            complexFieldNode.Attributes.Append(nameAttribute);

            parent.AppendChild(complexFieldNode);
        }

        /// <summary>
        /// Создает запись о классе и ссылку на его объект(тэг <object/>) в поле типа Complex-type, находящееся в поле Array
        /// </summary>
        private void CreateCollectionComplexField(XmlNode parent, object value, string name, Type t, Guid? objectKey)
        {
            // Same as complex_field but without name or declaring class, for an object held inside
            // an array or IList.
            XmlNode complexFieldNode = _document.CreateElement("collection_complex_field");

            //Если параметр не равен null:
            if (value != null)
            {
                XmlAttribute nameAttribute = _document.CreateAttribute("object_key");
                nameAttribute.Value = objectKey.Value.ToString();
                complexFieldNode.Attributes.Append(nameAttribute);
            }

            XmlAttribute typeAttribute = _document.CreateAttribute("type");
            typeAttribute.Value = t.FullName;
            complexFieldNode.Attributes.Append(typeAttribute);
            
            //Если равен null: 
            if (value == null)
            {
                XmlAttribute nameAttribute = _document.CreateAttribute("isnull");
                nameAttribute.Value = "true";
                complexFieldNode.Attributes.Append(nameAttribute);
            }

            parent.AppendChild(complexFieldNode);
        }

        /// <summary>
        /// Создает запись примитивного поля. Проверка на поддерживаемость типа значения должна происходить до вызова этого метода.
        /// </summary>
        private void CreatePrimitiveField(XmlNode parent, Type classType, object value, Type type, string name)
        {
                string fieldValueString = null;

                //Байтовый массив обрабатывается отдельно
                if (IsSimplyFieldType(type) || IsArrayOfByte(type))
                {
                    fieldValueString = GetFieldValueString(classType, value, type);
                }
                else
                {
                    //Это не должно возникать (сработает первая проверка)
                    throw new Exception("WriteField: Not supported field type.");
                }

                // fieldValueString is null only when value is null, and that sets IsNull in the
                // description.
                CreatePrimitiveField(parent,
                    new PrimitiveFieldDescription(
                    type.Assembly.GetName().Name,
                    type.FullName,
                    name,
                    fieldValueString,
                    fieldValueString == null,
                    classType.FullName,
                    classType.Assembly.GetName().Name
                    )                    
                );
        }

        private void CreatePrimitiveField(XmlNode parent, PrimitiveFieldDescription fieldDescription)
        {
            XmlNode fieldNode = _document.CreateElement("primitive_field");
            XmlAttribute nameAttribute = _document.CreateAttribute("name");
            nameAttribute.Value = fieldDescription.Name;
            fieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("type");
            nameAttribute.Value = fieldDescription.Type;
            fieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("value");
            nameAttribute.Value = fieldDescription.Value;
            fieldNode.Attributes.Append(nameAttribute);

            // isnull appears only for a null value, so its absence means the value is not null.
            if (fieldDescription.IsNull)
            {
                nameAttribute = _document.CreateAttribute("isnull");
                nameAttribute.Value = fieldDescription.IsNull.ToString().ToLower();
                fieldNode.Attributes.Append(nameAttribute);
            }

            nameAttribute = _document.CreateAttribute("class_name");
            nameAttribute.Value = fieldDescription.ClassName;
            fieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("class_assembly_name");
            nameAttribute.Value = fieldDescription.ClassAssemblyName;
            fieldNode.Attributes.Append(nameAttribute);

            parent.AppendChild(fieldNode);
        }

        /// <summary>
        /// Создает запись примитивного поля, находящегося в поле Array. Проверка на поддерживаемость типа значения должна происходить до вызова этого метода.
        /// </summary>
        private void CreateCollectionPrimitiveField(XmlNode parent, object ob, object value, Type type)
        {
            // Like primitive_field but without the name and declaring-class attributes; ob is
            // passed on to GetFieldValueString, which does not use it.
            XmlNode fieldNode = _document.CreateElement("collection_primitive_field");
            string fieldValueString = GetFieldValueString(ob, value, type);

            XmlAttribute nameAttribute = _document.CreateAttribute("type");
            nameAttribute.Value = type.FullName;
            fieldNode.Attributes.Append(nameAttribute);

            nameAttribute = _document.CreateAttribute("value");
            nameAttribute.Value = fieldValueString;
            fieldNode.Attributes.Append(nameAttribute);

            if (fieldValueString == null)
            {
                nameAttribute = _document.CreateAttribute("isnull");
                nameAttribute.Value = (fieldValueString == null).ToString().ToLower();
                fieldNode.Attributes.Append(nameAttribute);
            }

            parent.AppendChild(fieldNode);
        }

        private bool IsSimplyFieldType(Type type)
        {
            // decimal and string are not primitive types in .NET, so they are listed separately;
            // IsPrimitive covers bool, char, the integer types, float and double, among others.
            if (type.Equals(typeof(decimal))
                || type.IsPrimitive
                || type.Equals(typeof(string))
                || type.Equals(typeof(DateTime))
                || type.Equals(typeof(DateTime?))) return true; 
            return false;
        }
        /// <summary>
        /// For example, int[] and List&lt;byte&gt; count as supported, because a generic list has
        /// no element type; byte[] does not, and neither does a Dictionary, which is not an IList.
        /// </summary>
        private bool IsSupportedCollection(Type type)
        {
            // если явл. массивом или IList и не является массивом байтов
            if (type.IsArray || typeof(IList).IsAssignableFrom(type))
                if (!type.HasElementType || type.GetElementType() != typeof (byte))
                    return true;
                    
            return false;
        }
        private bool IsArrayOfByte(Type type)
        {
            // byte[] gives true; List<byte> gives false, because only arrays, pointers and by-ref
            // types have an element type.
            if (type.HasElementType
                && type.GetElementType() == typeof(byte)) return true;
            return false;
        }
        private bool IsCollection(Type type)
        {
            // Tests the non-generic ICollection: arrays, IList types and Dictionary count, but a
            // HashSet<T> does not and is therefore walked field by field as an ordinary object.
            if (type.IsArray
                || typeof(ICollection).IsAssignableFrom(type)) return true;
            return false;
        }
        private string GetFieldValueString(object ob, object value, Type type)
        {
            string fieldValueString = "";

            // A null value returns null rather than an empty string, and the callers turn that
            // into isnull="true".
            if (value == null) return null;
            if (type.Equals(typeof(DateTime)) || type.Equals(typeof(DateTime?)))
            {
                // Dates use Constants.DATE_FORMAT with the invariant culture, so the text does not
                // depend on machine settings.
                fieldValueString = ((DateTime)value).ToString(Constants.DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (type.IsEnum)
            {
                fieldValueString = ((int)value).ToString();
            }
            else if (type.Equals(typeof(Decimal)))
            {
                System.Globalization.NumberFormatInfo decimalInfo = new System.Globalization.NumberFormatInfo();
                // A new NumberFormatInfo with an explicit "." separator gives the same text on any
                // machine; decimal keeps its scale, so 1234.50m becomes "1234.50".
                decimalInfo.NumberDecimalSeparator = ".";

                fieldValueString = ((Decimal)value).ToString(decimalInfo);
            }
            else if (IsArrayOfByte(type))
            {
                // для массивов байтов используем сериализацию в Base64
                fieldValueString = Convert.ToBase64String((byte[])value);
            }
            else fieldValueString = value.ToString();
            // Byte arrays come out as Base64, for example {1, 2, 3} becomes "AQID"; other types
            // such as int or string use their own ToString.
            return fieldValueString;
        }
    }
}
