using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LDUpdateManager.Interface;

/// <summary>Firmware updates of Spartan meters over USB DFU.</summary>
public interface IUpdateSpartan : IUpdateManager
{
}

/// <summary>Updates of HVM100 meters.</summary>
public interface IUpdateHvm100 : IUpdateManager
{
}

/// <summary>Firmware and option uploads to legacy SLMs (831, LxT) through SlmUpload.dll.</summary>
public interface IUpdateLegacySlm : IUpdateManager
{
}
