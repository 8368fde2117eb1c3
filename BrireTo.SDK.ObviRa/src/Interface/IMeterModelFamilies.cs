using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.ObviRa.Interface
{
	/// <summary>Sound level meters (831A, 831C, LxT): updated through an update manager.</summary>
	public interface ISlmMeterModel : IMeterModel, IUseUpdateManager
	{
	}

	public interface I831AMeterModel : ISlmMeterModel
	{
	}

	public interface ILxTMeterModel : ISlmMeterModel
	{
	}

	/// <summary>Human vibration meters.</summary>
	public interface IHvmMeterModel : IMeterModel
	{
	}

	public interface IHvm100MeterModel : IHvmMeterModel
	{
	}

	/// <summary>The HVM200 uploads its own firmware (UpdateMeterAsync with or without a token).</summary>
	public interface IHvm200MeterModel : IHvmMeterModel, IUseUpdateMeter
	{
	}

	public interface IM730MeterModel : ISpartanMeterModel
	{
	}

	/// <summary>A meter of a type no other model knows.</summary>
	public interface INewMeterModel : IMeterModel
	{
	}
}
