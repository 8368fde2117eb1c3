namespace BrireTo.SDK.LorvaDex.Legacy
{
	/// <summary>
	/// Kinds of annotations on a record.
	/// </summary>
	public enum AnnotationTypes
	{ 
		MeterNote, 
		ChartNote, 
		MissingData, 
		RepeatedData
	}
}
