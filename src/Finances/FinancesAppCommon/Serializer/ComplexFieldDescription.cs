/*
 * Holds a field name together with the key of the object that the field refers to. Both values can
 * be set through the constructor or later through the settable properties.
 */
namespace FinancesAppCommon.Serializer
{
    public class ComplexFieldDescription
    {
        private string _name;
        private string _objectKey;

        public ComplexFieldDescription() {}

        public ComplexFieldDescription(string name, string objectKey)    
        {
            _name = name;
            _objectKey = objectKey;
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public string ObjectKey
        {
            get
            {
                return _objectKey;
            }
            set
            {
                _objectKey = value;
            }
        }
    }
}
