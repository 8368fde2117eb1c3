/*
 * Writes the modified-results block of a record into a SpreadsheetGear worksheet, one labelled row
 * at a time, and returns the next row index so a caller can stack further sections below it.
 * Settings are read from the record's overall-data JSON: which of four virtual dosimeters are on,
 * and their titles, modes, levels, shift time and peak weighting. Measured values are read from
 * its modified-data JSON. Each dosimeter's values go in its own column, and rows are grouped by
 * whether a dosimeter runs in ISO mode or not. A second section then lists overall measurement
 * values in one column, with a companion value in the second column for peak and max rows.
 */
using System;
using System.Windows.Forms;
using GalaSoft.MvvmLight;
using SpreadsheetGear;
using SnapshotType = BrireTo.SDK.LorvaDex.Legacy.SnapshotType;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
using Properties = BrireTo.SDK.MimeMex.Properties;

public partial class DrasaVexViewModel : ObservableObject, IDrasaVex, IDisposable
{
    #region Public Properties

    /// <summary>
    /// Auto-property with no logic; the section writer below takes its record as the rec parameter
    /// rather than reading this property.
    /// </summary>
    public BrireTo.SDK.LorvaDex.Legacy.SpartanRecord SpartanRecord { get; set; }

    #endregion  //Public Properties

    #region Private Methods

    /// <summary>
    /// Writes the whole block below row r and returns the index just past it; c is the label column
    /// passed to every row helper. Trace for r = 10: the divider lands on 11, row 12 stays blank,
    /// the heading goes on 13, dosimeter numbers on 14 and titles on 15, and dosimeter rows start
    /// at 16. The number of rows written depends on which dosimeters are enabled and in which mode,
    /// so callers must continue from the returned value, not from a fixed offset.
    /// </summary>
    private int AddEditBandResultsSection( IWorksheet ws, BrireTo.SDK.LorvaDex.Legacy.SpartanRecord rec, int r, int c = 0 )
    {
        ICells cells = ws.Cells;

        // The divider goes one row below r rather than on r itself.
        r = r + 1;
        string header = Properties.Resources.GIDS_modifiedResults;
        // c + 4 is passed as the end column here and to the section heading below.
        AddModifiedDividerRow( ws, r, c, header, c + 4 );
        r = r + 1;
        // The second increment leaves one blank row between the divider and the section heading.
        r = r + 1;
        // These five strings are reused as the label and values of every row below. Each row must
        // assign every one it passes, or a value from the previous row would carry over into it.
        string g1Header = string.Empty;
        string g2Header = string.Empty;
        string sumHeader = string.Empty;
        string pktHeader = string.Empty;
        string leqHeader = string.Empty;

        header = Properties.Resources.GIDS_virtualDosimeters;
        AddSectionHeadingRow( ws, r, c, header, c + 4 );
        r++;
        // Settings for all four dosimeters are read from this document; measured values come from
        // the modified-data document fetched further down.
        JObject overallDataJson = rec.GetOverallDataJson();
        header = string.Empty;
        // The first heading row labels the columns with the numbers 1 to 4, each passed through
        // AddPadding with a width argument of 20.
        g1Header = AddPadding( "1", 20 );
        g2Header = AddPadding( "2", 20 );
        sumHeader = AddPadding( "3", 20 );
        pktHeader = AddPadding( "4", 20 );
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
        // Cells[ r, 1, r, 4 ] spans row r, columns 1 to 4, and these column numbers are fixed
        // whatever c is, so centring and bold always apply to those absolute columns.
        ws.Cells[ r, 1, r, 4 ].HorizontalAlignment = HAlign.Center;
        ws.Cells[ r, 1, r, 4 ].Font.Bold = true;
        r++;
        // A dosimeter counts as enabled only when its DosNEnable setting is exactly "PROP_ON". Any
        // other string leaves it off, and every per-dosimeter row below then shows an empty cell
        // in that column.
        bool dos1Enable = ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos1Enable" ] == "PROP_ON" );
        bool dos2Enable = ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos2Enable" ] == "PROP_ON" );
        bool dos3Enable = ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos3Enable" ] == "PROP_ON" );
        bool dos4Enable = ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos4Enable" ] == "PROP_ON" );
        header = string.Empty;
        // Titles are read only for enabled dosimeters, so this second heading row shows blanks
        // above disabled columns. It is centred but not bold.
        g1Header = dos1Enable ? ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos1Title" ] : string.Empty;
        g2Header = dos2Enable ? ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos2Title" ] : string.Empty;
        sumHeader = dos3Enable ? ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos3Title" ] : string.Empty;
        pktHeader = dos4Enable ? ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos4Title" ] : string.Empty;
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
        ws.Cells[ r, 1, r, 4 ].HorizontalAlignment = HAlign.Center;
        r++;

        // Dose and overall values come from this modified-data document, while criterion,
        // threshold, exchange rate and shift time below still come from the settings document.
        JObject json = rec.GetModifiedDataJson();

        // ISO mode requires the dosimeter to be enabled and its mode to equal "DOSE_MODE_ISO".
        // Each column is therefore in exactly one of three states: off, ISO, or enabled non-ISO.
        bool dos1IsISO = dos1Enable && ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos1Mode" ] == "DOSE_MODE_ISO" );
        bool dos2IsISO = dos2Enable && ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos2Mode" ] == "DOSE_MODE_ISO" );
        bool dos3IsISO = dos3Enable && ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos3Mode" ] == "DOSE_MODE_ISO" );
        bool dos4IsISO = dos4Enable && ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos4Mode" ] == "DOSE_MODE_ISO" );

        // OSHA or NIOSH.
        bool anyOSHAorNIOSH = false;
        // Example: dosimeter 1 in ISO mode, dosimeter 2 enabled in another mode, 3 and 4 off. Only
        // dosimeter 2 sets the flag. The non-ISO block is then written with column 1 blank and
        // column 2 filled, and the ISO block below is also written, with the reverse pattern.
        if( dos1Enable && !dos1IsISO ) { anyOSHAorNIOSH = true; }
        if( dos2Enable && !dos2IsISO ) { anyOSHAorNIOSH = true; }
        if( dos3Enable && !dos3IsISO ) { anyOSHAorNIOSH = true; }
        if( dos4Enable && !dos4IsISO ) { anyOSHAorNIOSH = true; }

        // The eight rows here are written only when at least one enabled dosimeter is not in ISO
        // mode. If none is, none of them appear, and the block ends eight rows sooner.
        if( anyOSHAorNIOSH )
        {
            header = "Dose";
            // Dose strings go through StripNonNumerics before FormatDose, which receives 999 as
            // its second argument. A column is blank when its dosimeter is off or in ISO mode.
            g1Header = ( !dos1Enable || dos1IsISO ) ? string.Empty : FormatDose( StripNonNumerics( ( string )json[ "OverallFile" ][ "dose" ][ "Dose1DOSE" ] ), 999 );
            g2Header = ( !dos2Enable || dos2IsISO ) ? string.Empty : FormatDose( StripNonNumerics( ( string )json[ "OverallFile" ][ "dose" ][ "Dose2DOSE" ] ), 999 );
            sumHeader = ( !dos3Enable || dos3IsISO ) ? string.Empty : FormatDose( StripNonNumerics( ( string )json[ "OverallFile" ][ "dose" ][ "Dose3DOSE" ] ), 999 );
            pktHeader = ( !dos4Enable || dos4IsISO ) ? string.Empty : FormatDose( StripNonNumerics( ( string )json[ "OverallFile" ][ "dose" ][ "Dose4DOSE" ] ), 999 );
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            r++;

            header = Properties.Resources.GIDS_projected + " Dose";
            g1Header = ( !dos1Enable || dos1IsISO ) ? string.Empty : FormatDose( StripNonNumerics( ( string )json[ "OverallFile" ][ "dose" ][ "Dose1PDOSE" ] ), 999 );
            g2Header = ( !dos2Enable || dos2IsISO ) ? string.Empty : FormatDose( StripNonNumerics( ( string )json[ "OverallFile" ][ "dose" ][ "Dose2PDOSE" ] ), 999 );
            sumHeader = ( !dos3Enable || dos3IsISO ) ? string.Empty : FormatDose( StripNonNumerics( ( string )json[ "OverallFile" ][ "dose" ][ "Dose3PDOSE" ] ), 999 );
            pktHeader = ( !dos4Enable || dos4IsISO ) ? string.Empty : FormatDose( StripNonNumerics( ( string )json[ "OverallFile" ][ "dose" ][ "Dose4PDOSE" ] ), 999 );
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            r++;

            header = "Lavg";
            // Level rows round the value to one decimal place through SetDecimalPlaces and append
            // " dB". The suffix is added only to filled cells, never to blank ones.
            g1Header = ( !dos1Enable || dos1IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose1Lavg" ], 1 ) + " dB";
            g2Header = ( !dos2Enable || dos2IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose2Lavg" ], 1 ) + " dB";
            sumHeader = ( !dos3Enable || dos3IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose3Lavg" ], 1 ) + " dB";
            pktHeader = ( !dos4Enable || dos4IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose4Lavg" ], 1 ) + " dB";
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            // Read as start index and length counted from zero, (1, 3) spans "avg" in "Lavg".
            CellSubscript( ws.Cells[ r, c ], 1, 3 );
            r++;

            header = "TWA(8)";
            g1Header = ( !dos1Enable || dos1IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose1TWA" ], 1 ) + " dB";
            g2Header = ( !dos2Enable || dos2IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose2TWA" ], 1 ) + " dB";
            sumHeader = ( !dos3Enable || dos3IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose3TWA" ], 1 ) + " dB";
            pktHeader = ( !dos4Enable || dos4IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose4TWA" ], 1 ) + " dB";
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            r++;

            header = Properties.Resources.GIDS_projected + " TWA(8)";
            g1Header = ( !dos1Enable || dos1IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose1PTWA" ], 1 ) + " dB";
            g2Header = ( !dos2Enable || dos2IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose2PTWA" ], 1 ) + " dB";
            sumHeader = ( !dos3Enable || dos3IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose3PTWA" ], 1 ) + " dB";
            pktHeader = ( !dos4Enable || dos4IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose4PTWA" ], 1 ) + " dB";
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            r++;

            header = Properties.Resources.GIDS_criterionLevel;
            // Criterion level, threshold level and exchange rate are configuration values, so they
            // come from the settings document; the exchange rate also gets the " dB" suffix.
            g1Header = ( !dos1Enable || dos1IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos1CriterionLevel" ], 1 ) + " dB";
            g2Header = ( !dos2Enable || dos2IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos2CriterionLevel" ], 1 ) + " dB";
            sumHeader = ( !dos3Enable || dos3IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos3CriterionLevel" ], 1 ) + " dB";
            pktHeader = ( !dos4Enable || dos4IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos4CriterionLevel" ], 1 ) + " dB";
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            r++;

            header = Properties.Resources.GIDS_thresholdLevel;
            g1Header = ( !dos1Enable || dos1IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos1ThresholdLevel" ], 1 ) + " dB";
            g2Header = ( !dos2Enable || dos2IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos2ThresholdLevel" ], 1 ) + " dB";
            sumHeader = ( !dos3Enable || dos3IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos3ThresholdLevel" ], 1 ) + " dB";
            pktHeader = ( !dos4Enable || dos4IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos4ThresholdLevel" ], 1 ) + " dB";
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            r++;

            header = Properties.Resources.GIDS_exchangeRate;
            g1Header = ( !dos1Enable || dos1IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos1ExchangeRate" ], 1 ) + " dB";
            g2Header = ( !dos2Enable || dos2IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos2ExchangeRate" ], 1 ) + " dB";
            sumHeader = ( !dos3Enable || dos3IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos3ExchangeRate" ], 1 ) + " dB";
            pktHeader = ( !dos4Enable || dos4IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos4ExchangeRate" ], 1 ) + " dB";
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            r++;
        }


        // The LEP'd/Lex,8h rows are written for every enabled dosimeter in either mode, and they
        // are written even when all four are off, with empty value cells. This first row copies
        // the stored string as it is, with no rounding and no " dB", unlike the projected row
        // after it.
        header = "LEP'd/Lex,8h";
        g1Header = ( !dos1Enable ) ? string.Empty : ( string )json[ "OverallFile" ][ "dose" ][ "Dose1LEPd_LEX" ];
        g2Header = ( !dos2Enable ) ? string.Empty : ( string )json[ "OverallFile" ][ "dose" ][ "Dose2LEPd_LEX" ];
        sumHeader = ( !dos3Enable ) ? string.Empty : ( string )json[ "OverallFile" ][ "dose" ][ "Dose3LEPd_LEX" ];
        pktHeader = ( !dos4Enable ) ? string.Empty : ( string )json[ "OverallFile" ][ "dose" ][ "Dose4LEPd_LEX" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
        r++;

        header = Properties.Resources.GIDS_projected + " LEP'd/Lex,8h";
        // The projected value is rounded to one decimal place and gets " dB", matching the other
        // level rows.
        g1Header = ( !dos1Enable ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose1PLEPd_PLEX" ], 1 ) + " dB";
        g2Header = ( !dos2Enable ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose2PLEPd_PLEX" ], 1 ) + " dB";
        sumHeader = ( !dos3Enable ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose3PLEPd_PLEX" ], 1 ) + " dB";
        pktHeader = ( !dos4Enable ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "dose" ][ "Dose4PLEPd_PLEX" ], 1 ) + " dB";
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
        r++;

        // The ISO block appears when at least one enabled dosimeter is in ISO mode. Its columns
        // are filled only for ISO dosimeters, the reverse of the block above.
        if( dos1IsISO || dos2IsISO || dos3IsISO || dos4IsISO )
        {
            header = "LAeq"; 
            // Every ISO column reads the same overallData LAeq key, not a per-dosimeter key, so
            // all ISO columns show one shared value. It is turned into text by calling ToString on
            // the token, not by the string cast used elsewhere.
            g1Header = ( !dos1Enable || !dos1IsISO ) ? string.Empty : ( ( object )json[ "OverallFile" ][ "overallData" ][ "LAeq" ] ).ToString();
            g2Header = ( !dos2Enable || !dos2IsISO ) ? string.Empty : ( ( object )json[ "OverallFile" ][ "overallData" ][ "LAeq" ] ).ToString();
            sumHeader = ( !dos3Enable || !dos3IsISO ) ? string.Empty : ( ( object )json[ "OverallFile" ][ "overallData" ][ "LAeq" ] ).ToString();
            pktHeader = ( !dos4Enable || !dos4IsISO ) ? string.Empty : ( ( object )json[ "OverallFile" ][ "overallData" ][ "LAeq" ] ).ToString();
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            // Read as start index and length, (2, 2) covers "eq" in "LAeq".
            CellSubscript( ws.Cells[ r, c ], 2, 2 );
            r++;

            // The peak weighting selects the source key. "PEAKWT_Z" selects "LZpeak", and any
            // other value selects "LCpeak". The chosen letter is also written before the value,
            // followed by the rounded level and " dB".
            string ch = ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos1PeakWeighting" ] == "PEAKWT_Z" ) ? "Z" : "C";
            // The label is L, the Greek omega character, then "peak"; the (2, 4) span below covers
            // "peak".
            header = "L" + "\u03c9" + "peak";
            g1Header = ( !dos1Enable || !dos1IsISO ) ? string.Empty : ch + " " + SetDecimalPlaces( ( string )json[ "OverallFile" ][ "overallData" ][ "L" + ch + "peak"], 1 ) + " dB";

            // ch is re-read from each dosimeter's own setting before its column is built, so the
            // four columns can mix Z and C peaks under one shared label.
            ch = ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos2PeakWeighting" ] == "PEAKWT_Z" ) ? "Z" : "C";
            g2Header = ( !dos2Enable || !dos2IsISO ) ? string.Empty : ch + " " + SetDecimalPlaces( ( string )json[ "OverallFile" ][ "overallData" ][ "L" + ch + "peak" ], 1 ) + " dB";

            ch = ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos3PeakWeighting" ] == "PEAKWT_Z" ) ? "Z" : "C";
            sumHeader = ( !dos3Enable || !dos3IsISO ) ? string.Empty : ch + " " + SetDecimalPlaces( ( string )json[ "OverallFile" ][ "overallData" ][ "L" + ch + "peak" ], 1 ) + " dB";

            ch = ( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos4PeakWeighting" ] == "PEAKWT_Z" ) ? "Z" : "C";
            pktHeader =  ( !dos4Enable || !dos4IsISO ) ? string.Empty : ch + " " + SetDecimalPlaces( ( string )json[ "OverallFile" ][ "overallData" ][ "L" + ch + "peak" ], 1 ) + " dB";

            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            CellSubscript( ws.Cells[ r, c ], 2, 4 );
            r++;

            header = "LAFmax";
            // As with LAeq, every ISO column reads the same overallData LAFMax key.
            g1Header = ( !dos1Enable || !dos1IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "overallData" ][ "LAFMax" ], 1 ) + " dB";
            g2Header = ( !dos2Enable || !dos2IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "overallData" ][ "LAFMax" ], 1 ) + " dB";
            sumHeader = ( !dos3Enable || !dos3IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "overallData" ][ "LAFMax" ], 1 ) + " dB";
            pktHeader = ( !dos4Enable || !dos4IsISO ) ? string.Empty : SetDecimalPlaces( ( string )json[ "OverallFile" ][ "overallData" ][ "LAFMax" ], 1 ) + " dB";
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            CellSubscript( ws.Cells[ r, c ], 3, 3 );
            r++;

            header = Properties.Resources.GIDS_exposureLimit;
            // The exposure limit for ISO columns comes from the same DosNCriterionLevel setting
            // that the criterion-level row of the non-ISO block uses.
            g1Header = ( !dos1Enable || !dos1IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos1CriterionLevel" ], 1 ) + " dB";
            g2Header = ( !dos2Enable || !dos2IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos2CriterionLevel" ], 1 ) + " dB";
            sumHeader = ( !dos3Enable || !dos3IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos3CriterionLevel" ], 1 ) + " dB";
            pktHeader = ( !dos4Enable || !dos4IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos4CriterionLevel" ], 1 ) + " dB";
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            r++;

            header = Properties.Resources.GIDS_shiftTime;
            // Shift time is rounded to one decimal place and suffixed with " h" instead of " dB".
            g1Header = ( !dos1Enable || !dos1IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos1ShiftTime" ], 1 ) + " h";
            g2Header = ( !dos2Enable || !dos2IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos2ShiftTime" ], 1 ) + " h";
            sumHeader = ( !dos3Enable || !dos3IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos3ShiftTime" ], 1 ) + " h";
            pktHeader = ( !dos4Enable || !dos4IsISO ) ? string.Empty : SetDecimalPlaces( ( string )overallDataJson[ "OverallFile" ][ "settings" ][ "meas" ][ "Dos4ShiftTime" ], 1 ) + " h";
            AddSummaryRow( ws, r, c, header, g1Header, g2Header, sumHeader, pktHeader, string.Empty );
            r++;
        }

        // The extra increment leaves a blank row between the dosimeter rows and the overall
        // measurement heading.
        r++;
        header = Properties.Resources.GIDS_overallMeasurement;
        AddSectionHeadingRow( ws, r, c, header, c + 4 );
        r++;

        header = Properties.Resources.GIDS_startTime;
        // Start, stop and run times are copied as stored, and the other four value columns are
        // left empty.
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "StartTime" ];
        AddSummaryRow( ws, r, c, header, g1Header, string.Empty, string.Empty, string.Empty, string.Empty );

        r++;
        header = Properties.Resources.GIDS_stopTime;
        AddSummaryRow( ws, r, c, header, ( string )json[ "OverallFile" ][ "overallData" ][ "StopTime" ], string.Empty, string.Empty, string.Empty, string.Empty );

        r++;
        header = Properties.Resources.GIDS_runTime;
        AddSummaryRow( ws, r, c, header, ( string )json[ "OverallFile" ][ "overallData" ][ "RunTime" ], string.Empty, string.Empty, string.Empty, string.Empty );

        r++;
        header = Properties.Resources.GIDS_motionPercentage;
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "MotionPerc" ];
        // Motion percentage is rounded to one decimal place, and the "%" sign is appended when the
        // row is written.
        g1Header = SetDecimalPlaces( g1Header, 1 );
        AddSummaryRow( ws, r, c, header, g1Header + "%", string.Empty, string.Empty, string.Empty, string.Empty );

        r++;
        header = "LAeq";
        // Overall LAeq and LCeq are copied without rounding or a suffix, unlike the difference row
        // below them.
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "LAeq" ];
        AddSummaryRow( ws, r, c, header, g1Header, string.Empty, string.Empty, string.Empty, string.Empty );
        CellSubscript( ws.Cells[ r, c ], 2, 2 );

        r++;
        header = "LCeq";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "LCeq" ];
        AddSummaryRow( ws, r, c, header, g1Header, string.Empty, string.Empty, string.Empty, string.Empty );
        CellSubscript( ws.Cells[ r, c ], 2, 2 );

        r++;
        header = "LCeq - LAeq";
        g1Header = SetDecimalPlaces( ( string )json[ "OverallFile" ][ "overallData" ][ "LC-A" ], 1 ) + " dB";
        AddSummaryRow( ws, r, c, header, g1Header, string.Empty, string.Empty, string.Empty, string.Empty );
        CellSubscript( ws.Cells[ r, c ], 2, 2 );
        // Read as start index and length, (2, 2) and (9, 2) each cover the "eq" after an L in
        // "LCeq - LAeq".
        CellSubscript( ws.Cells[ r, c ], 9, 2 );

        r++;
        header = "LCpeak";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "LCpeak" ];
        // Peak and max rows fill a second column from the matching T-prefixed key beside each
        // level.
        g2Header = ( string )json[ "OverallFile" ][ "overallData" ][ "TCpeak" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );
        CellSubscript( ws.Cells[ r, c ], 2, 4 );

        r++;
        header = "LZpeak";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "LZpeak" ];
        g2Header = ( string )json[ "OverallFile" ][ "overallData" ][ "TZpeak" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );
        CellSubscript( ws.Cells[ r, c ], 2, 4 );

        r++;
        header = "LASmax";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "LASMax" ];
        g2Header = ( string )json[ "OverallFile" ][ "overallData" ][ "TASMax" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );
        CellSubscript( ws.Cells[ r, c ], 3, 3 );

        r++;
        header = "LAFmax";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "LAFMax" ];
        g2Header = ( string )json[ "OverallFile" ][ "overallData" ][ "TAFMax" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );
        CellSubscript( ws.Cells[ r, c ], 3, 3 );

        r++;
        // The second increment leaves one blank row before the SEL and E rows.
        r++;
        header = "SEL";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "SEL" ];
        // g2Header is reset here, so the second column of the SEL row and of each E row below
        // stays empty.
        g2Header = string.Empty;
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );

        r++;
        header = "E (Pa²s)";
        // The lookup uses the key spelling "Pa2s", not the superscript two of the label, so the
        // label text and the JSON key must be changed separately.
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "E (Pa2s)" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );

        r++;
        header = "E8 (Pa²s)";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "E8 (Pa2s)" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );

        r++;
        header = "E40 (Pa²s)";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "E40 (Pa2s)" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );

        r++;
        header = "E (Pa²h)";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "E (Pa2h)" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );

        r++;
        header = "E8 (Pa²h)";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "E8 (Pa2h)" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );

        r++;
        header = "E40 (Pa²h)";
        g1Header = ( string )json[ "OverallFile" ][ "overallData" ][ "E40 (Pa2h)" ];
        AddSummaryRow( ws, r, c, header, g1Header, g2Header, string.Empty, string.Empty, string.Empty );
        r++;

        // After the last E40 row, r has already moved past it, and this second increment makes the
        // returned index leave one blank row below the block.
        r++;
        return r;
    }

    #endregion  //Private Methods
}
}
