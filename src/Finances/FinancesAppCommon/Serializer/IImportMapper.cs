/*
 * Receives callbacks during import: the file version, primitive fields not found by their old
 * name, and each deserialized object.
 */
namespace FinancesAppCommon.Serializer
{
    public interface IImportMapper
    {
        void SetImportFileVersion(string version);
        void PrimitiveFieldNotFound(string oldFieldName, object oldValue, object parentObject);
        void ObjectDeserialized(object objectInstance); 
    }
}
