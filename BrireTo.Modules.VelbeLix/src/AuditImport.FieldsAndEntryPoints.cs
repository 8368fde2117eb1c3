using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Runtime.InteropServices;

using BrireTo.Modules.VelbeLix.DataAccess;

using Mehdime.Entity;

namespace BrireTo.Modules.VelbeLix
{
  /// <summary>
  /// Tags written to EquipmentUsedInTest rows and to the packed test-result words of a test suite.
  /// </summary>
  public static class EquipmentUsedInTestOptions
  {
    public enum Tag_Equipment_Type
    {
      LDA_Meter = EquipmentType.Meter,
      LDA_Preamp = EquipmentType.Preamp,
      LDA_Microphone = EquipmentType.Microphone,
      LDA_Calibrator = EquipmentType.Calibrator
    }

    public enum Tag_Equipment_Sub_Type
    {
      none
    }

    /// <summary>Row of a legacy test in CalData.TestResults (LegacyTestType order).</summary>
    public enum Tag_Test_Types
    {
      Hearing_Level = LegacyTestType.HearingLevel,
      Frequency = LegacyTestType.Frequency,
      Linearity = LegacyTestType.Linearity,
      Harmonic_Distortion = LegacyTestType.HarmonicDistortion,
      Pulse_Transient_Response = LegacyTestType.Pulse,
      Cross_Talk = LegacyTestType.CrossTalk
    }

    /// <summary>Row of a test in the test suite's results (TestType order).</summary>
    public enum Tag_Test_Id
    {
      Harmonic_Distortion = TestType.HarmonicDistortion,
      Frequency = TestType.Frequency,
      Hearing_Level = TestType.HearingLevel,
      Linearity = TestType.Linearity,
      Pulse_Transient_Response = TestType.Pulse,
      Cross_Talk = TestType.CrossTalk
    }

    /// <summary>
    /// Pass and Did_Not_Pass are the verdict codes packed per ear (as in the ambient-free tests'
    /// 6 and 5); Error is the legacy "not applicable" result, which is never imported.
    /// </summary>
    public enum Tag_Test_Results
    {
      Did_Not_Pass = 5,
      Pass = 6,
      Error = LegacyTestResult.NA
    }

    /// <summary>Column of a legacy transducer in CalData.TestResults; none is their count.</summary>
    public enum Tag_Transducers
    {
      Supra_Aural = LegacyTransducerType.SupraAural,
      Bone = LegacyTransducerType.Vibrator,
      Sound_Field = LegacyTransducerType.Speaker,
      Insert = LegacyTransducerType.Insert,
      Circum_Aural = LegacyTransducerType.CircumAural,
      none = LegacyTransducerType.Count
    }
  }

  /// <summary>Rows of CalData.TestResults for the tests imported in AuditImport.StdAndAmbientResults.cs.</summary>
  public enum StdTestTypes
  {
    FreqModulation = LegacyTestType.FrequencyModulation,
    NarrowBand = LegacyTestType.NarrowBandLevel,
    BroadBand = LegacyTestType.BroadBandNoise,
    Speech = LegacyTestType.Speech
  }

  public enum CalStandard
  {
    ANSI_S31_1reaffirmed1989
  }

  public enum BoothLevelLimit
  {
    ANSI_S312_1989reaffirmed1989
  }

  public enum BoothLevelFrequencyRange
  {
    Range12_5HzTo8000Hz
  }

  public partial class AuditImport
  {
    private const string AuditTestTable = "AudTestMeasurements";
    private const string AmbientTestTable = "AmbientMeasurements";

    private const int LastLegacyTrans = (int)LegacyTransducerType.Count;
    private const int LegacyPassResult = (int)LegacyTestResult.Pass;
    private const int LegacyFailResult = (int)LegacyTestResult.Fail;
    private const int LegacyUnreportedResult = (int)LegacyTestResult.NA;

    /// <summary>BroadBandData.FFTData holds 3 rows of this many samples (1203 floats).</summary>
    private const int LegacyFftSamples = 401;

    private const int LinearityNoiseFloorOffset = 10;
    private const int LinearityLevels = AuditConstants.NUMLINLEVELS + LinearityNoiseFloorOffset;

    /// <summary>Id of the manufacturer row the calibration database ships with for BrireTo.</summary>
    private const long BrireToManId = 1;

    /// <summary>
    /// The size of an EquipUnion slot, its largest member: the runtime cannot load EquipUnion itself (its
    /// members overlap references with values at the same offsets), so the members are measured.
    /// </summary>
    private static readonly int LegacyEquipUnionRecSize = new[] { typeof(CalibratorInfo), typeof(SlmInfo), typeof(PreampInfo),
      typeof(EarphoneInfo), typeof(MicrophoneInfo), typeof(AudiometerInfo), typeof(SpeakerInfo), typeof(VibratorInfo),
      typeof(MastoidInfo) }.Max(t => Marshal.SizeOf(t));

    private static readonly Random Rand = new Random();

    /// <summary>Audiometric frequencies in FreqIndex order.</summary>
    private static readonly float[] AudFrequencies =
    {
      31.5f, 63, 125, 160, 200, 250, 315, 400, 500, 630, 750, 800, 1000, 1250, 1500, 1600, 2000, 2500, 3000,
      3150, 4000, 5000, 6000, 6300, 8000, 9000, 10000, 11000, 11200, 12000, 12500, 13000, 14000, 15000, 16000,
      17000, 18000, 19000, 20000
    };

    // Reference levels in FreqIndex order (ANSI S3.6); a frequency the table does not reach reads 0.
    private static readonly float[] AnsiMastoidRef =
    {
      0, 0, 0, 0, 0, 67.0f, 64.0f, 61.0f, 58.0f, 52.5f, 48.5f, 47.0f, 42.5f, 39.0f, 36.5f, 35.5f, 31.0f, 29.5f, 30.0f,
      31.0f, 35.5f, 40.0f, 40.0f, 40.0f, 40.0f
    };

    private static readonly float[] AnsiForeheadRef =
    {
      0, 0, 0, 0, 0, 79.0f, 76.5f, 74.5f, 72.0f, 66.0f, 61.5f, 59.0f, 51.0f, 49.0f, 47.5f, 46.5f, 42.5f, 41.5f, 42.0f,
      42.5f, 43.5f, 51.0f, 51.0f, 50.0f, 50.0f
    };

    private static readonly float[] BinauralRef =
    {
      0, 37.5f, 22.1f, 17.9f, 14.4f, 11.4f, 8.6f, 6.2f, 4.4f, 3.0f, 2.4f, 2.2f, 2.4f, 3.5f, 2.4f, 1.7f, -1.3f, -4.2f, -5.8f,
      -6.0f, -5.4f, -1.5f, 4.3f, 6.0f, 12.6f
    };

    private static readonly float[] Mono0Ref = BinauralRef.Select(x => x + 2.0f).ToArray();
    private static readonly float[] Mono45Ref = Array.Empty<float>();
    private static readonly float[] Mono90Ref = Array.Empty<float>();

    private static readonly float[] NarrowBandCorrections =
    {
      0, 0, 4, 4, 4, 4, 4, 4, 4, 5, 5, 5, 6, 6, 6, 6, 6, 6, 6, 6, 5, 5, 5, 5, 5
    };

    /// <summary>[legacy test, legacy transducer]: the pairs the legacy program could test.</summary>
    private static readonly bool[,] LegacyTestTransducerMatrix = BuildLegacyTestTransducerMatrix();

    // legacy test index -> TestType, legacy transducer index -> TransducerType (the names match)
    private readonly int[] _testTypeMap = Enumerable.Range(0, (int)TestType.Count)
      .Select(i => (int)Enum.Parse<TestType>(((LegacyTestType)i).ToString())).ToArray();
    private readonly int[] _transTypeMap = Enumerable.Range(0, (int)LegacyTransducerType.Count)
      .Select(i => (int)Enum.Parse<TransducerType>(((LegacyTransducerType)i).ToString())).ToArray();

    private readonly Dictionary<LegacyTransducerType, TransducerReceiverSetIdPair> _transReceiverSetMap = new Dictionary<LegacyTransducerType, TransducerReceiverSetIdPair>();

    private readonly List<CalibratorInfo> _calibrators = new List<CalibratorInfo>();
    private readonly List<SlmInfo> _meters = new List<SlmInfo>();
    private readonly List<EarphoneInfo> _earphones = new List<EarphoneInfo>();
    private readonly List<MicrophoneInfo> _microphones = new List<MicrophoneInfo>();
    private readonly List<AudiometerInfo> _audiometers = new List<AudiometerInfo>();
    private readonly List<SpeakerInfo> _speakers = new List<SpeakerInfo>();
    private readonly List<VibratorInfo> _vibrators = new List<VibratorInfo>();
    private readonly List<MastoidInfo> _mastoids = new List<MastoidInfo>();
    private readonly List<string> _technicians = new List<string>();
    private readonly List<PreampInfo> _preamps = new List<PreampInfo>();

    private readonly IDbContextScopeFactory _dbContextScopeFactory;

    /// <summary>Top 16 bits of every new id.</summary>
    private readonly long KeyToken = 1;

    /// <summary>Seeded from the clock (65536 ids per second) so a later import does not reuse ids.</summary>
    private long KeyBase = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() << 16);

    private bool FirstImportRecord = true;
    private bool isDisposed;

    private OleDbConnection AUDitDB;
    private DataSet AUDitDS;

    public AuditImport(IDbContextScopeFactory dbContextScopeFactory)
    {
      _dbContextScopeFactory = dbContextScopeFactory;
    }

    /// <summary>
    /// Loads the measurement tables of a legacy AUDit (Access) database into a DataSet through OleDb
    /// (Windows only) and imports them.
    /// </summary>
    public void Import(string auditDbPath, ProviderType provider = ProviderType.Ace)
    {
      var oleDbProvider = provider == ProviderType.Jet ? "Microsoft.Jet.OLEDB.4.0" : "Microsoft.ACE.OLEDB.12.0";
      AUDitDB = new OleDbConnection($"Provider={oleDbProvider};Data Source={auditDbPath}");
      AUDitDB.Open();
      AUDitDS = new DataSet();
      foreach (var table in new[] { AuditTestTable, AmbientTestTable })
      {
        using (var adapter = new OleDbDataAdapter($"SELECT * FROM {table}", AUDitDB))
          adapter.Fill(AUDitDS, table);
      }
      Import(AUDitDS);
    }

    /// <summary>Imports the audiometer test results, then the booth ambient results, of a loaded AUDit DataSet.</summary>
    public void Import(DataSet ds)
    {
      ExtractAuditTestResults(ds);
      ExtractAmbientTestResults(ds);
    }

    /// <summary>Every real legacy test on every transducer; the stored result codes decide what was tested.</summary>
    private static bool[,] BuildLegacyTestTransducerMatrix()
    {
      var matrix = new bool[(int)LegacyTestType.Count, (int)LegacyTransducerType.Count];
      for (var test = 0; test < (int)LegacyTestType.DisplayRETSPLMessage; test++)
        for (var trans = 0; trans < (int)LegacyTransducerType.Count; trans++)
          matrix[test, trans] = true;
      return matrix;
    }
  }
}
