/*
 * Holds the assembly name, type name and primitive field descriptions that identify a serialized
 * object's class. Type and Assembly are plain settable properties, and FieldDescriptions starts as
 * an empty list with either constructor.
 */
using System;
using System.Collections.Generic;

namespace FinancesAppCommon.Serializer
{
    /// <summary>
    /// Описывает класс, объект которого был сериализован
    /// </summary>
    public class ClassDescription
    {
        private string _type;
        private string _assembly;

        /// <summary>
        /// Leaves Type and Assembly null until they are set through the properties.
        /// </summary>
        public ClassDescription()
        {
        }

        /// <summary>
        /// Takes the assembly first and the type second, so swapping the arguments stores each name
        /// in the wrong property.
        /// </summary>
        public ClassDescription(string assembly, string type)
        {
            _assembly = assembly;
            _type = type;
        }

        public string Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        public string Assembly
        {
            get
            {
                return _assembly;
            }
            set
            {
                _assembly = value;
            }
        }

        /// <summary>
        /// Starts empty so fields can be added right away, but the setter may replace it with any
        /// list, including null.
        /// </summary>
        IList<PrimitiveFieldDescription> fieldDescriptions = new List<PrimitiveFieldDescription>();
        public IList<PrimitiveFieldDescription> FieldDescriptions
        {
            get
            {
                return fieldDescriptions;
            }
            set
            {
                fieldDescriptions = value;
            }
        }
    }
}
