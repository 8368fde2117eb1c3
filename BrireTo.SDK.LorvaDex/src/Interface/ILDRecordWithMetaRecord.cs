/*
 * Adds a typed metadata record; out lets an IHvmRecord's MetaDataRecord be read as an
 * IMetaDataRecord.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface ILDRecordWithMetaRecord<out TMetaRecord> : ILDRecord where TMetaRecord: IMetaDataRecord
{
	TMetaRecord MetaRec { get; }
}
