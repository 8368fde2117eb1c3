/*
 * Turns an IAgencyApprovalInfo into display-ready values for a report's agency approval section.
 * The constructor copies the model, firmware, preamp, microphone and calibration fields, formats
 * the certified and actual microphone sensitivities into a dB column and an mV column, and, when
 * the seal reads invalid, builds a bulleted list of the checks that failed. With a null info
 * object, only HasOption (false) and the empty Errors array are set, and every other property
 * keeps its default of null or zero. All values are fixed once construction ends, except
 * Manufacturer, which keeps a private setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Core.ReportGen
{
    public class AgencyApprovalDefinition
    {
        /// <summary>
        /// Starts as an empty array so readers never see null; it is replaced only when the seal
        /// string is the invalid resource text.
        /// </summary>
        public String[] Errors { get; } = new String[] { };

        public AgencyApprovalDefinition(IAgencyApprovalInfo agencyApprovalInfo)
        {
            this.HasOption = agencyApprovalInfo != null ? agencyApprovalInfo.HasAgencyApprovalOption : false;
            if (agencyApprovalInfo != null)
            {
                // Strips every trademark sign from the model string before it is shown.
                this.Model = agencyApprovalInfo.FullModelString.Replace("™", "");
                this.FwVersion = agencyApprovalInfo.AgencyFirmwareVersion;
                this.FwInstallDate = agencyApprovalInfo.Timestamp;
                this.Preamp = agencyApprovalInfo.PreampName;
                this.Microphone = agencyApprovalInfo.MicrophoneInfo;
                this.LastCal = agencyApprovalInfo.CalDateTime;
                //only if certified sensitivity is within limits (> 1e-4 and < 99.99e3)
                if (agencyApprovalInfo.CertifiedMicSensitivity > 1e-4f && agencyApprovalInfo.CertifiedMicSensitivity < 99.99e3)
                {
                    // Only sensitivities strictly between 1e-4 and 99.99e3 are formatted; zero,
                    // negative or larger values take the else branch. The returned tuple supplies
                    // the dB and mV columns.
                    var tup = agencyApprovalInfo.CertifiedMicSensitivity.TwoColSensitivity(true, SlmConstants.TwoDecimals, true);

                    this.CertifiedSensitivity_dB = tup.dB;
                    this.CertifiedSensitivity_mV = tup.mV;
                }
                else
                {
                    // An out-of-range value shows the not-set text in the dB column and leaves the
                    // mV column empty.
                    this.CertifiedSensitivity_dB = Resources.GIDS_notSet;
                    this.CertifiedSensitivity_mV = "";
                }
                //actual sensitivity
                if (agencyApprovalInfo.ActualMicSensitivity > 1e-4f && agencyApprovalInfo.ActualMicSensitivity < 99.99e3)
                {
                    // Applies the same limits and formatting to the actual sensitivity as to the
                    // certified one.
                    var tup = agencyApprovalInfo.ActualMicSensitivity.TwoColSensitivity(true, SlmConstants.TwoDecimals, true);

                    this.ActualSensitivity_dB = tup.dB;
                    this.ActualSensitivity_mV = tup.mV;
                }
                else
                {
                    this.ActualSensitivity_dB = Resources.GIDS_notSet;
                    this.ActualSensitivity_mV = "";
                }

                this.Seal = agencyApprovalInfo.SealValidString;
                // Manufacturer is only assigned when info is present, so it stays null for a null
                // argument.
                this.Manufacturer = "BrireTo";

                //output the errors, if any
                var errs = new List<String>();
                // The seal is compared by string equality with the invalid resource text, so a
                // valid seal or any other text leaves Errors empty.
                if (agencyApprovalInfo.SealValidString == Resources.GIDS_invalid)
                {
                    //Since this is a PDF report and we know the options, we can output the following errors
                    if (agencyApprovalInfo.InvalidOption) errs.Add(Resources.GIDS_enablePtbOption);
                    if (agencyApprovalInfo.InvalidFirmware) errs.Add(Resources.GIDS_installPtbCertifiedFirmware);
                    if (agencyApprovalInfo.InvalidMic) errs.Add(Resources.GIDS_install377B02Microphone);
                    if (agencyApprovalInfo.InvalidMicCorrection) errs.Add(Resources.GIDS_setValidMicCorrection);
                    if (agencyApprovalInfo.InvalidMode) errs.Add(Resources.GIDS_setInstrumentModeToSLM);
                    if (agencyApprovalInfo.InvalidPreamp) errs.Add(Resources.GIDS_installApprovedPreamp);
                    if (agencyApprovalInfo.InvalidSensitivity) errs.Add(Resources.GIDS_setCertifiedMicSensitivity);
                    if (agencyApprovalInfo.InvalidCalibration) errs.Add(Resources.GIDS_actualMicSensitivityWithinLimit);
                    if (agencyApprovalInfo.InvalidMerged) errs.Add(Resources.GIDS_fileHasBeenMerged);
                    if (agencyApprovalInfo.InvalidParseError) errs.Add(Resources.GIDS_parseErrorSeeNote);
                    if (agencyApprovalInfo.TamperSigns) errs.Add(Resources.GIDS_AgencyValidationFailure);
                    // Each message is prefixed with "- " and keeps the order of the checks above;
                    // for example, an invalid option plus an invalid preamp gives two lines. If no
                    // flag is set, Errors becomes an empty array even though the seal is invalid.
                    this.Errors = errs.Select(e => "- " + e).ToArray();
                }
            }
        }

        public string Manufacturer { get; private set; }
        public bool HasOption { get; }
        public string Model { get; }
        public String FwVersion { get; }
        /// <summary>
        /// FwInstallDate and LastCal are raw UInt32 values copied unchanged from the info object.
        /// </summary>
        public UInt32 FwInstallDate { get; }
        public String Preamp { get; }
        public String Microphone { get; }
        public UInt32 LastCal { get; }
        public String CertifiedSensitivity_dB { get; }
        public String CertifiedSensitivity_mV { get; }
        public String ActualSensitivity_dB { get; }
        public String ActualSensitivity_mV { get; }
        public String Seal { get; }
    }
}
