/*
 * Pairs a property header block with measurement controls in one serializable struct tagged for
 * byte conversion.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region BareMeasPropFile_t
	[Serializable]
	public struct BareMeasPropFile_t : ISupportByteArrayConversion
	{
		public PropertyHeaderBlock_t PropHeader;
		public MeasControls_t MeasProps;
	}
	#endregion BareMeasPropFile_t
}
