using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SelmeVex.G4.Models;

/// <summary>
/// The calibration histories of the calibration-history tab: the history the file parsers share
/// (CalHistoryAccessor), saved to and read back from the calibration log file as XML.
/// </summary>
public class CalHistoryModel
{
    public const string LogFileName = "CalHistoryLog.xml";

    private readonly string _logFile;

    public CalHistoryModel() : this(Ioc.Default.GetService<IPathProvider>()?.Logs(LogFileName))
    {
    }

    public CalHistoryModel(string logFile)
    {
        _logFile = logFile;
    }

    public IReadOnlyList<Calibration> CalHistories => CalHistoryAccessor.CalHistory;

    public bool AddUniqueHistory(Calibration cal, bool calculateDeviations) =>
        CalHistoryAccessor.AddUniqueHistory(cal, calculateDeviations);

    public void CalculateDeviations() => CalHistoryAccessor.CalculateDeviations();

    /// <summary>
    /// Adds the histories saved in the log file; a missing file adds none.
    /// </summary>
    public void LoadLogFile()
    {
        if (string.IsNullOrEmpty(_logFile) || !File.Exists(_logFile))
            return;
        using var stream = File.OpenRead(_logFile);
        var saved = (CalibrationHistory)new XmlSerializer(typeof(CalibrationHistory)).Deserialize(stream);
        foreach (var cal in saved?.Calibrations ?? new())
            CalHistoryAccessor.AddUniqueHistory(cal, false);
        CalHistoryAccessor.CalculateDeviations();
    }

    public void SaveLogFile()
    {
        if (string.IsNullOrEmpty(_logFile))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(_logFile)!);
        var history = new CalibrationHistory(new(CalHistoryAccessor.CalHistory));
        using var stream = File.Create(_logFile);
        new XmlSerializer(typeof(CalibrationHistory)).Serialize(stream, history);
    }
}
