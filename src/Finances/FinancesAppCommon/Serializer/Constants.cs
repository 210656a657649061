/*
 * Reflection flags and timestamp pattern shared by the deserializer.
 */
using System.Reflection;

namespace FinancesAppCommon.Serializer
{
    public class Constants
    {
        /// <summary>
        /// Matches only non-public instance fields.
        /// </summary>
        public const BindingFlags FIELD_BINDING_FLAGS = BindingFlags.NonPublic | 
                                                    BindingFlags.Instance;

        public const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss:ff";
    }
}
