/*
 * Describes one parsed measurement record from a device whose type is an HvmType, with its
 * metadata carried as a MetaDataRecord through ILDRecordWithMetaRecord. It gathers device and mode
 * facts, per-axis X, Y and Z settings such as weighting, gain, sensitivity and AC/DC output, and
 * overall results per axis and summed. Most values sit beside an int Row or Col index that locates
 * them for reading or writing. Interval samples and timestamps are held as lists. Summary
 * population and stream export act on that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IHvmRecord : ILDRecordWithMetaRecord<MetaDataRecord>
{
	bool ThirdOba { get; }
	bool FullOba { get; }
	HvmType DeviceType { get; }
		
	int NumberOfTimeSlots { get; }
	string FileRegNum { get; }
	string FileName { get; }
	MeterAnnotation OverallNote { get; }
	List<MeterAnnotation> MeterNotesList { get; }
	OperatingMode Mode { get; }
		
	TEDSData TedsData { get; set; }

	#region OBA Parameters

	/// <summary>
	/// A1, A2, A4, A8, A8Act and A8Exp share one shape: a float for each of X, Y and Z, a float
	/// Sum, and an int Row.
	/// </summary>
	float A1X { get; set; }
	float A1Y { get; set; }
	float A1Z { get; set; }
	float A1Sum { get; set; }

	int A1Row { get; set; }

	float A2X { get; set; }
	float A2Y { get; set; }
	float A2Z { get; set; }
	float A2Sum { get; set; }

	int A2Row { get; set; }

	float A4X { get; set; }
	float A4Y { get; set; }
	float A4Z { get; set; }
	float A4Sum { get; set; }

	int A4Row { get; set; }

	float A8X { get; set; }
	float A8Y { get; set; }
	float A8Z { get; set; }
	float A8Sum { get; set; }

	int A8Row { get; set; }

	float A8ActX { get; set; }
	float A8ActY { get; set; }
	float A8ActZ { get; set; }
	float A8ActSum { get; set; }

	int A8ActRow { get; set; }

	float A8ExpX { get; set; }
	float A8ExpY { get; set; }
	float A8ExpZ { get; set; }
	float A8ExpSum { get; set; }

	int A8ExpRow { get; set; }

	/// <summary>
	/// The overall groups Amin, Amp, Amax, Aeq and Vdv each pair an int Row with X, Y, Z and Sum
	/// floats further down; OvFirstRow and OvLastRow are separate settable ints.
	/// </summary>
	int OvAminRow { get; set; }
	IntMethod Integration { get; }
	int OvAmpRow { get; set; }
	int OvAmaxRow { get; set; }
	int OvAeqRow { get; set; }
	int OvFirstRow { get; set; }
	int OvLastRow { get; set; }

	int ModFirstRow { get; set; }
	int ModLastRow { get; set; }

	IntervalTimeEnum IntervalTime { get; set; }
	ExposureRef ExposureReference { get; set; }
	double ExposureAction { get; set; }

	/// <summary>
	/// HVMSampleData and TimeStamp are separate lists, and nothing in this contract ties their
	/// lengths, so code that pairs them by index should check both counts.
	/// </summary>
	List<H1IntervalData> HVMSampleData { get; set; }
	List<DateTime> TimeStamp { get; set; }
	List<EditBandData> EditBands { get; set; }
	AutoStoreMode AutoStoreData { get; set; }
	double ExposureLimit { get; set; }
	uint Duration { get; set; }

	SensorType Accelerometer { get; set; }

	HvmUnits SelectedUnits { get; set; }
	ReferenceLevel dBReference { get; set; }

	float Sum_X { get; set; }
	float Sum_Y { get; set; }
	float Sum_Z { get; set; }

	Weighting Weight_X { get; set; }
	Weighting Weight_Y { get; set; }
	Weighting Weight_Z { get; set; }

	AcDcOut AcDcOut_X { get; set; }
	AcDcOut AcDcOut_Y { get; set; }
	AcDcOut AcDcOut_Z { get; set; }

	CalCheckRecord CalCheckBefore { get; set; }
	CalCheckRecord CalCheckAfter { get; set; }

	double Sensitivity_X { get; set; }
	double Sensitivity_Y { get; set; }
	double Sensitivity_Z { get; set; }

	AxisGain Gain_X { get; set; }
	AxisGain Gain_Y { get; set; }
	AxisGain Gain_Z { get; set; }

	DateTime MeasStartTime { get; set; }

	float OvAminX { get; set; }
	float OvAminY { get; set; }
	float OvAminZ { get; set; }
	float OvAminSum { get; set; }

	float OvAmaxX { get; set; }
	float OvAmaxY { get; set; }
	float OvAmaxZ { get; set; }
	float OvAmaxSum { get; set; }

	float OvAmpX { get; set; }
	float OvAmpY { get; set; }
	float OvAmpZ { get; set; }
	float OvAmpSum { get; set; }

	float OvAeqX { get; set; }
	float OvAeqY { get; set; }
	float OvAeqZ { get; set; }
	float OvAeqSum { get; set; }

	string SelectedUnitsString { get; set; }

	StorePeakEn StorePeak { get; set; }

	float PE_Sum { get; set; }

	float OvVdvX { get; set; }
	float OvVdvY { get; set; }
	float OvVdvZ { get; set; }
	float OvVdvSum { get; set; }
	int OvVdvRow { get; set; }

	#endregion

	#region Overload
	/// <summary>
	/// Unlike most members here, this threshold is get-only, so only the implementation sets it.
	/// </summary>
	double OverloadThreshold { get; }
	#endregion

	#region Summary

	/// <summary>
	/// RMS and peak each have a column index for X, Y, Z and Sum, so eight settable ints describe
	/// where summary values sit.
	/// </summary>
	int RmsXCol { get; set; }
	int RmsYCol { get; set; }
	int RmsZCol { get; set; }
	int RmsSumCol { get; set; }

	int PkXCol { get; set; }
	int PkYCol { get; set; }
	int PkZCol { get; set; }
	int PkSumCol { get; set; }

	bool MissingSummary { get; set; }

	int OffsetCol { get; set; }

	List<DateTime> Overloads { get; set; }

	/// <summary>
	/// True if data was modified by LDVibes
	/// </summary>
	bool IsModified { get; set; }

	/// <summary>
	///		Populates summary object.
	/// </summary>
	void PopulateSummary(SummaryData summaryData);

	#endregion

	#region File Operations

	/// <summary>
	/// Defaults are exportOBA true, start 0, end Int32.MaxValue (the widest range an int allows)
	/// and summary null, so a bare call passes only the writer.
	/// </summary>
	void SaveToStream(StreamWriter output, bool exportOBA = true, int start=0, int end=Int32.MaxValue, SummaryData summary=null);

	#endregion
}
