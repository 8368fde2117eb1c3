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
		RepeatedData,
		/// <summary>
		/// An overload marker, drawn as a red vertical line.
		/// </summary>
		Overload
	}
}
