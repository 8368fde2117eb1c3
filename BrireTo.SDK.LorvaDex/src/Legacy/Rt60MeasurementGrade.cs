/*
 * Measurement grade codes numbered from 0; Max, value 12, equals the number of grades before it.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Rt60MeasurementGrade
{
	Precision12x3,
	Precision36x1,
	Engineering6x2,
	Engineering12x1,
	Survey,
	Unqualified,
	InvalBand,
	InvalFreq,
	Unqualified3rdOctave12x1,
	Unqualified3rdOctave6x2,
	InvalFreq3rdOctave12x1,
	InvalFreq3rdOctave6x2,
	Max
}
