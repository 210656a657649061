/*
 * Declares a contract for deciding whether two objects count as equal.
 */
namespace FinancesAppCommon.Serializer
{
    public interface IObjectComparer
    {
        bool AreEqual(object o1, object o2);
    }
}
