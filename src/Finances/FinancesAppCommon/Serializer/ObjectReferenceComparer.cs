/*
 * Treats two objects as equal only when they are the same instance or both null.
 */
namespace FinancesAppCommon.Serializer
{
    public class ObjectReferenceComparer : IObjectComparer
    {
        public bool AreEqual(object o1, object o2)
        {
            return o1 == o2;
        }
    }
}
