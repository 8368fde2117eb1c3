/*
 * Describes the byte layouts of overall-data files: a main form, Internal and Mirror forms,
 * numbered forms V1 to V7, and two overload counter structs. Each file struct opens with a file
 * info header and then repeats a block header, a payload and a block footer, so a file is a run of
 * framed blocks in a fixed order. All file structs use sequential layout packed to 4 bytes and
 * implement ISupportByteArrayConversion, so field order and field sizes decide every byte offset.
 * The forms differ only in which blocks are present and which payload type each block carries.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// Main layout and the largest one here: it is the only form with custom report, agency approval,
/// Ln configuration and the four ra result blocks. Sequential layout keeps declaration order, and
/// Pack = 4 caps field alignment at 4 bytes, so reordering, inserting or resizing any field moves
/// every block after it.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartan_t : ISupportByteArrayConversion
{
    /// <summary>
    /// Every file struct in this file starts with this header, ahead of any framed block.
    /// </summary>
    public FileInfoHeaderSpartan_t    fileHeader;

    /// <summary>
    /// Every block in every layout here uses the same header and footer types, so a block's size is
    /// the header plus its payload plus the footer.
    /// </summary>
    public BlockHeaderSpartan_t       deviceInfoHeader;
    public DeviceInfoSpartan_t        deviceInfo;
    public BlockFooterSpartan_t       deviceInfoFooter;

    public BlockHeaderSpartan_t       systemSettingsHeader;
    public SysSettingsSpartan_t       systemSettings;
    public BlockFooterSpartan_t       systemSettingsFooter;

    public BlockHeaderSpartan_t       measurementSettingsHeader;
    public MeasSettingsSpartan_t      measurementSettings;
    public BlockFooterSpartan_t       measurementSettingsFooter;

	/// <summary>
	/// This block sits between measurement settings and overall data and exists only in this
	/// layout, so the Internal and Mirror forms place overall data earlier.
	/// </summary>
	public BlockHeaderSpartan_t       customReportSettingsHeader;
	public CustomReportSettingsSpartan_t customReportSettings;
	public BlockFooterSpartan_t       customReportSettingsFooter;

	/// <summary>
	/// The payload type here is OverallDataSpartan_t, while V1 to V7 use OverallDataSpartanv1_t.
	/// </summary>
	public BlockHeaderSpartan_t       overallDataHeader;
    public OverallDataSpartan_t       overallData;
    public BlockFooterSpartan_t       overallDataFooter;

    public BlockHeaderSpartan_t       obaDataHeader;
    /// <summary>
    /// The 48-entry struct from ObaData48Bins_t is used here and in the Internal and Mirror forms;
    /// V1 to V7 use ObaDataSpartan_t instead.
    /// </summary>
    public ObaData48Bins_t            obaData;
    public BlockFooterSpartan_t       obaDataFooter;

    public BlockHeaderSpartan_t       excdDataHeader;
    public ExcdDataSpartan_t          excdData;
    public BlockFooterSpartan_t       excdDataFooter;

    /// <summary>
    /// The Ln, daily, profile and range blocks appear in the main, Internal and Mirror forms but in
    /// none of V1 to V7.
    /// </summary>
    public BlockHeaderSpartan_t       lnDataHeader;
    public LnDataSpartan_t            lnData;
    public BlockFooterSpartan_t       lnDataFooter;

    public BlockHeaderSpartan_t       dailyDataHeader;
    public DailyNoise_t               dailyData;
    public BlockFooterSpartan_t       dailyDataFooter;

    public BlockHeaderSpartan_t       profileDataHeader;
    /// <summary>
    /// Embeds 120 four-byte floats inline, so the payload is 480 bytes between its header and
    /// footer; changing SizeConst shifts every later block.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)] // DATATYPE_SLOW_MEAS_COUNT
    public float[]                    profileData;
    public BlockFooterSpartan_t       profileDataFooter;

    public BlockHeaderSpartan_t       rangeDataHeader;
    /// <summary>
    /// Embeds 65 four-byte floats inline, so the payload is 260 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65)]
    public float[]                    rangeData;
    public BlockFooterSpartan_t       rangeDataFooter;

    public BlockHeaderSpartan_t       preCalDataHeader;
    /// <summary>
    /// The same v2 calibration type serves both the pre and post blocks here, as it does in V7.
    /// </summary>
    public PrePostCalSpartan_v2_t     preCalData;
    public BlockFooterSpartan_t       preCalDataFooter;

    /// <summary>
    /// The device description header is followed directly by its footer, with no payload between
    /// them; the Internal form puts a DeviceDescSpartan_t between the same pair.
    /// </summary>
    public BlockHeaderSpartan_t       deviceDescHeader;
    public BlockFooterSpartan_t       deviceDescFooter;

    public BlockHeaderSpartan_t       postCalDataHeader;
    public PrePostCalSpartan_v2_t     postCalData;
    public BlockFooterSpartan_t       postCalDataFooter;

	/// <summary>
	/// From here to the end, the blocks for agency approval, Ln configuration and the four ra
	/// results exist only in this layout.
	/// </summary>
	public BlockHeaderSpartan_t       agencyApprovalHeader;
	public PTBInfo_t                  agencyApprovalData;
	public BlockFooterSpartan_t       agencyApprovalFooter;

	public BlockHeaderSpartan_t       lnConfigHeader;
	public LnStatConfig_t             lnConfig;
	public BlockFooterSpartan_t       lnConfigFooter;

	/// <summary>
	/// Four ra result blocks follow in the order OBA, NC, RC, NR, each with its own payload type.
	/// </summary>
	public BlockHeaderSpartan_t       raObaHeader;
	public RaObaResult_t              raOba;
	public BlockFooterSpartan_t       raObaFooter;

	public BlockHeaderSpartan_t       raNcHeader;
	public RaNcResult_t               raNc;
	public BlockFooterSpartan_t       raNcFooter;

	public BlockHeaderSpartan_t       raRcHeader;
	public RaRcResult_t               raRc;
    public BlockFooterSpartan_t       raRcFooter;

	public BlockHeaderSpartan_t       raNrHeader;
	public RaNrResult_t               raNr;
	public BlockFooterSpartan_t       raNrFooter;
}

/// <summary>
/// Has the same block order as the main layout without the custom report block, with a
/// DeviceDescSpartan_t payload in the device description block, and it ends after post-calibration.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartanInternal_t : ISupportByteArrayConversion
{
    public FileInfoHeaderSpartan_t    fileHeader;

    public BlockHeaderSpartan_t       deviceInfoHeader;
    public DeviceInfoSpartan_t        deviceInfo;
    public BlockFooterSpartan_t       deviceInfoFooter;

    public BlockHeaderSpartan_t       systemSettingsHeader;
    public SysSettingsSpartan_t       systemSettings;
    public BlockFooterSpartan_t       systemSettingsFooter;

    public BlockHeaderSpartan_t       measurementSettingsHeader;
    public MeasSettingsSpartan_t      measurementSettings;
    public BlockFooterSpartan_t       measurementSettingsFooter;

    public BlockHeaderSpartan_t       overallDataHeader;
    public OverallDataSpartan_t       overallData;
    public BlockFooterSpartan_t       overallDataFooter;

    public BlockHeaderSpartan_t       obaDataHeader;
    public ObaData48Bins_t            obaData;
    public BlockFooterSpartan_t       obaDataFooter;

    public BlockHeaderSpartan_t       excdDataHeader;
    public ExcdDataSpartan_t          excdData;
    public BlockFooterSpartan_t       excdDataFooter;

    public BlockHeaderSpartan_t       lnDataHeader;
    public LnDataSpartan_t            lnData;
    public BlockFooterSpartan_t       lnDataFooter;

    public BlockHeaderSpartan_t       dailyDataHeader;
    public DailyNoise_t               dailyData;
    public BlockFooterSpartan_t       dailyDataFooter;

    public BlockHeaderSpartan_t       profileDataHeader;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)] // DATATYPE_SLOW_MEAS_COUNT
    public float[]                    profileData;
    public BlockFooterSpartan_t       profileDataFooter;

    public BlockHeaderSpartan_t       rangeDataHeader;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65)]
    public float[]                    rangeData;
    public BlockFooterSpartan_t       rangeDataFooter;

    public BlockHeaderSpartan_t       preCalDataHeader;
    public PrePostCalSpartan_v2_t     preCalData;
    public BlockFooterSpartan_t       preCalDataFooter;

    public BlockHeaderSpartan_t       deviceDescHeader;
    /// <summary>
    /// Because this payload is present, the post-calibration block here starts later than it does
    /// in the main layout.
    /// </summary>
    public DeviceDescSpartan_t        deviceDesc;
    public BlockFooterSpartan_t       deviceDescFooter;

    public BlockHeaderSpartan_t       postCalDataHeader;
    public PrePostCalSpartan_v2_t     postCalData;
    public BlockFooterSpartan_t       postCalDataFooter;
}

/// <summary>
/// Has the same blocks as the Internal form up to pre-calibration and stops there, with no device
/// description or post-calibration block.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartanMirror_t : ISupportByteArrayConversion
{
    public FileInfoHeaderSpartan_t    fileHeader;

    public BlockHeaderSpartan_t       deviceInfoHeader;
    public DeviceInfoSpartan_t        deviceInfo;
    public BlockFooterSpartan_t       deviceInfoFooter;

    public BlockHeaderSpartan_t       systemSettingsHeader;
    public SysSettingsSpartan_t       systemSettings;
    public BlockFooterSpartan_t       systemSettingsFooter;

    public BlockHeaderSpartan_t       measurementSettingsHeader;
    public MeasSettingsSpartan_t      measurementSettings;
    public BlockFooterSpartan_t       measurementSettingsFooter;

    public BlockHeaderSpartan_t       overallDataHeader;
    public OverallDataSpartan_t       overallData;
    public BlockFooterSpartan_t       overallDataFooter;

    public BlockHeaderSpartan_t       obaDataHeader;
    public ObaData48Bins_t            obaData;
    public BlockFooterSpartan_t       obaDataFooter;

    public BlockHeaderSpartan_t       excdDataHeader;
    public ExcdDataSpartan_t          excdData;
    public BlockFooterSpartan_t       excdDataFooter;

    public BlockHeaderSpartan_t       lnDataHeader;
    public LnDataSpartan_t            lnData;
    public BlockFooterSpartan_t       lnDataFooter;

    public BlockHeaderSpartan_t       dailyDataHeader;
    public DailyNoise_t               dailyData;
    public BlockFooterSpartan_t       dailyDataFooter;

    public BlockHeaderSpartan_t       profileDataHeader;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)] // DATATYPE_SLOW_MEAS_COUNT
    public float[]                    profileData;
    public BlockFooterSpartan_t       profileDataFooter;

    public BlockHeaderSpartan_t       rangeDataHeader;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65)]
    public float[]                    rangeData;
    public BlockFooterSpartan_t       rangeDataFooter;

    public BlockHeaderSpartan_t       preCalDataHeader;
    public PrePostCalSpartan_v2_t     preCalData;
    public BlockFooterSpartan_t       preCalDataFooter;
}

/// <summary>
/// Smallest layout: there is no device info block, and it holds system settings of the NoAdmin
/// type, V1 measurement settings, v1 overall data and an ObaDataSpartan_t OBA block.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartanV1_t : ISupportByteArrayConversion
{
    /// <summary>
    /// System settings follow the file header directly, so this block's offset differs from V2
    /// onward, where device info comes first.
    /// </summary>
    public FileInfoHeaderSpartan_t    fileHeader;

    public BlockHeaderSpartan_t       systemSettingsHeader;
    public SysSettingsSpartanNoAdmin_t systemSettings;
    public BlockFooterSpartan_t       systemSettingsFooter;

    public BlockHeaderSpartan_t       measurementSettingsHeader;
    public MeasSettingsSpartanV1_t    measurementSettings;
    public BlockFooterSpartan_t       measurementSettingsFooter;

    public BlockHeaderSpartan_t       overallDataHeader;
    public OverallDataSpartanv1_t     overallData;
    public BlockFooterSpartan_t       overallDataFooter;

    public BlockHeaderSpartan_t       obaDataHeader;
    public ObaDataSpartan_t           obaData;
    public BlockFooterSpartan_t       obaDataFooter;
}

/// <summary>
/// Same as V1 with a DeviceInfoSpartanV1_t block inserted after the file header, which shifts every
/// later block by that block's full size.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartanV2_t : ISupportByteArrayConversion
{
    public FileInfoHeaderSpartan_t    fileHeader;

    public BlockHeaderSpartan_t       deviceInfoHeader;
    public DeviceInfoSpartanV1_t      deviceInfo;
    public BlockFooterSpartan_t       deviceInfoFooter;

    public BlockHeaderSpartan_t       systemSettingsHeader;
    public SysSettingsSpartanNoAdmin_t systemSettings;
    public BlockFooterSpartan_t       systemSettingsFooter;

    public BlockHeaderSpartan_t       measurementSettingsHeader;
    public MeasSettingsSpartanV1_t     measurementSettings;
    public BlockFooterSpartan_t       measurementSettingsFooter;

    public BlockHeaderSpartan_t       overallDataHeader;
    public OverallDataSpartanv1_t     overallData;
    public BlockFooterSpartan_t       overallDataFooter;

    public BlockHeaderSpartan_t       obaDataHeader;
    public ObaDataSpartan_t           obaData;
    public BlockFooterSpartan_t       obaDataFooter;
}

/// <summary>
/// Same as V2 except that measurement settings use MeasSettingsSpartanV2_t.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartanV3_t : ISupportByteArrayConversion
{
    public FileInfoHeaderSpartan_t    fileHeader;

    public BlockHeaderSpartan_t       deviceInfoHeader;
    public DeviceInfoSpartanV1_t      deviceInfo;
    public BlockFooterSpartan_t       deviceInfoFooter;

    public BlockHeaderSpartan_t       systemSettingsHeader;
    public SysSettingsSpartanNoAdmin_t systemSettings;
    public BlockFooterSpartan_t       systemSettingsFooter;

    public BlockHeaderSpartan_t       measurementSettingsHeader;
    /// <summary>
    /// Only this payload type differs from V2, so any size difference moves the overall data and
    /// OBA blocks.
    /// </summary>
    public MeasSettingsSpartanV2_t    measurementSettings;
    public BlockFooterSpartan_t       measurementSettingsFooter;

    public BlockHeaderSpartan_t       overallDataHeader;
    public OverallDataSpartanv1_t     overallData;
    public BlockFooterSpartan_t       overallDataFooter;

    public BlockHeaderSpartan_t       obaDataHeader;
    public ObaDataSpartan_t           obaData;
    public BlockFooterSpartan_t       obaDataFooter;
}

/// <summary>
/// Same as V3 with pre- and post-calibration blocks of PrePostCalSpartan_v1_t added after OBA.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartanV4_t : ISupportByteArrayConversion
{
    public FileInfoHeaderSpartan_t      fileHeader;

    public BlockHeaderSpartan_t         deviceInfoHeader;
    public DeviceInfoSpartanV1_t        deviceInfo;
    public BlockFooterSpartan_t         deviceInfoFooter;

    public BlockHeaderSpartan_t         systemSettingsHeader;
    public SysSettingsSpartanNoAdmin_t  systemSettings;
    public BlockFooterSpartan_t         systemSettingsFooter;

    public BlockHeaderSpartan_t         measurementSettingsHeader;
    public MeasSettingsSpartanV2_t      measurementSettings;
    public BlockFooterSpartan_t         measurementSettingsFooter;

    public BlockHeaderSpartan_t         overallDataHeader;
    public OverallDataSpartanv1_t       overallData;
    public BlockFooterSpartan_t         overallDataFooter;

    public BlockHeaderSpartan_t         obaDataHeader;
    public ObaDataSpartan_t             obaData;
    public BlockFooterSpartan_t         obaDataFooter;

    public BlockHeaderSpartan_t         preCalDataHeader;
    public PrePostCalSpartan_v1_t       preCalData;
    public BlockFooterSpartan_t         preCalDataFooter;

    public BlockHeaderSpartan_t         postCalDataHeader;
    public PrePostCalSpartan_v1_t       postCalData;
    public BlockFooterSpartan_t         postCalDataFooter;
}

// New Exceedance Counter with more fields
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartanV5_t : ISupportByteArrayConversion
{
    /// <summary>
    /// Same as V4 with an exceedance block added.
    /// </summary>
    public FileInfoHeaderSpartan_t      fileHeader;

    public BlockHeaderSpartan_t         deviceInfoHeader;
    public DeviceInfoSpartanV1_t        deviceInfo;
    public BlockFooterSpartan_t         deviceInfoFooter;

    public BlockHeaderSpartan_t         systemSettingsHeader;
    public SysSettingsSpartanNoAdmin_t  systemSettings;
    public BlockFooterSpartan_t         systemSettingsFooter;

    public BlockHeaderSpartan_t         measurementSettingsHeader;
    public MeasSettingsSpartanV2_t      measurementSettings;
    public BlockFooterSpartan_t         measurementSettingsFooter;

    public BlockHeaderSpartan_t         overallDataHeader;
    public OverallDataSpartanv1_t       overallData;
    public BlockFooterSpartan_t         overallDataFooter;

    public BlockHeaderSpartan_t         obaDataHeader;
    public ObaDataSpartan_t             obaData;
    public BlockFooterSpartan_t         obaDataFooter;

    /// <summary>
    /// The exceedance block sits between OBA and pre-calibration, so both calibration blocks start
    /// later than in V4 by one header, one ExcdDataSpartan_t and one footer.
    /// </summary>
    public BlockHeaderSpartan_t         excdDataHeader;
    public ExcdDataSpartan_t            excdData;
    public BlockFooterSpartan_t         excdDataFooter;

    public BlockHeaderSpartan_t         preCalDataHeader;
    public PrePostCalSpartan_v1_t       preCalData;
    public BlockFooterSpartan_t         preCalDataFooter;

    public BlockHeaderSpartan_t         postCalDataHeader;
    public PrePostCalSpartan_v1_t       postCalData;
    public BlockFooterSpartan_t         postCalDataFooter;
}

/// <summary>
/// Same as V5 except that system settings use SysSettingsSpartanV3_t instead of the NoAdmin type.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartanV6_t : ISupportByteArrayConversion
{
    public FileInfoHeaderSpartan_t      fileHeader;

    public BlockHeaderSpartan_t         deviceInfoHeader;
    public DeviceInfoSpartanV1_t        deviceInfo;
    public BlockFooterSpartan_t         deviceInfoFooter;

    public BlockHeaderSpartan_t         systemSettingsHeader;
    /// <summary>
    /// Any size change in this payload moves every block that follows it, from measurement settings
    /// onward.
    /// </summary>
    public SysSettingsSpartanV3_t     systemSettings;
    public BlockFooterSpartan_t         systemSettingsFooter;

    public BlockHeaderSpartan_t         measurementSettingsHeader;
    public MeasSettingsSpartanV2_t      measurementSettings;
    public BlockFooterSpartan_t         measurementSettingsFooter;

    public BlockHeaderSpartan_t         overallDataHeader;
    public OverallDataSpartanv1_t       overallData;
    public BlockFooterSpartan_t         overallDataFooter;

    public BlockHeaderSpartan_t         obaDataHeader;
    public ObaDataSpartan_t             obaData;
    public BlockFooterSpartan_t         obaDataFooter;

    public BlockHeaderSpartan_t         excdDataHeader;
    public ExcdDataSpartan_t            excdData;
    public BlockFooterSpartan_t         excdDataFooter;

    public BlockHeaderSpartan_t         preCalDataHeader;
    public PrePostCalSpartan_v1_t       preCalData;
    public BlockFooterSpartan_t         preCalDataFooter;

    public BlockHeaderSpartan_t         postCalDataHeader;
    public PrePostCalSpartan_v1_t       postCalData;
    public BlockFooterSpartan_t         postCalDataFooter;
}

/// <summary>
/// Same as V6 except that both calibration blocks use PrePostCalSpartan_v2_t, the type the main,
/// Internal and Mirror forms use.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct OverallDataFileSpartanV7_t : ISupportByteArrayConversion
{
    public FileInfoHeaderSpartan_t      fileHeader;

    public BlockHeaderSpartan_t         deviceInfoHeader;
    public DeviceInfoSpartanV1_t        deviceInfo;
    public BlockFooterSpartan_t         deviceInfoFooter;

    public BlockHeaderSpartan_t         systemSettingsHeader;
    public SysSettingsSpartanV3_t     systemSettings;
    public BlockFooterSpartan_t         systemSettingsFooter;

    public BlockHeaderSpartan_t         measurementSettingsHeader;
    public MeasSettingsSpartanV2_t      measurementSettings;
    public BlockFooterSpartan_t         measurementSettingsFooter;

    public BlockHeaderSpartan_t         overallDataHeader;
    public OverallDataSpartanv1_t       overallData;
    public BlockFooterSpartan_t         overallDataFooter;

    public BlockHeaderSpartan_t         obaDataHeader;
    public ObaDataSpartan_t             obaData;
    public BlockFooterSpartan_t         obaDataFooter;

    public BlockHeaderSpartan_t         excdDataHeader;
    public ExcdDataSpartan_t            excdData;
    public BlockFooterSpartan_t         excdDataFooter;

    public BlockHeaderSpartan_t         preCalDataHeader;
    /// <summary>
    /// Pre and post blocks share one type, so both change size together relative to V6.
    /// </summary>
    public PrePostCalSpartan_v2_t       preCalData;
    public BlockFooterSpartan_t         preCalDataFooter;

    public BlockHeaderSpartan_t         postCalDataHeader;
    public PrePostCalSpartan_v2_t       postCalData;
    public BlockFooterSpartan_t         postCalDataFooter;
}

/// <summary>
/// Two 4-byte fields in default sequential order, count first and duration second, 8 bytes in all.
/// </summary>
[Serializable]
public struct OverloadInfo_t : ISupportByteArrayConversion
{
	public int   count;     //count of overloads since last reset
	public float duration;  //accumulated duration of consecutive overloads
};

/// <summary>
/// Holds two overload records, the SLM record first and the OBA record second, 16 bytes in all at 8
/// bytes each.
/// </summary>
[Serializable]
public struct OverloadSpartan_t : ISupportByteArrayConversion
{
	public OverloadInfo_t slm;
	public OverloadInfo_t oba;
}
