/*
 * Moves a spreadsheet workbook between disk and the workbook view, and keeps the
 * general-information cells of its summary sheet in step with whichever device record is loaded.
 * Loading opens the file and hands it to the view, refreshes the RT60 section for SLM records, and
 * then formats the history sheets. Saving either writes the workbook or, when it is unmodified,
 * copies the source file. UpdateGeneralInfo pushes record fields into column B of the summary
 * sheet, and GetGeneralInfo reads them back into the record. ApplyEditBands hides excluded
 * time-history rows and applies offsets, then clears the modified flags. Most workbook work is
 * bracketed by GetLock and ReleaseLock on the view, and failures are caught and either reported
 * through messenger payloads or dropped.
 */
using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.DrasaVex.Views;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;

namespace BrireTo.SelmeVex.DrasaVex
{
    public partial class DrasaVex : ObservableObject, IDrasaVex, IDisposable
    {
        /// <summary>
        /// Returns false only when opening throws something other than OutOfMemoryException. The
        /// formatting pass after the try block runs whether or not loading succeeded, on whatever
        /// workbook the view holds at that point.
        /// </summary>
        public bool LoadSpreadsheet(string xlsxFileName)
        {
            bool result = true;
            try
            {
                IWorkbook? workbook = null;
                // Contains is an ordinal, case-sensitive substring test over the whole path, so a
                // name ending in .XLSX takes the else branch.
                if (xlsxFileName.Contains("xlsx"))
                {
                    workbook = Factory.GetWorkbook(xlsxFileName, System.Globalization.CultureInfo.CurrentCulture);

                    if (workbook != null)
                    {
                        if (LDWorkbookView != null)
                        {
                            // The view only receives the workbook when it exists; this assignment
                            // happens outside the view lock.
                            LDWorkbookView.ActiveWorkbook = workbook;
                        }

                        if (SlmRec != null)
                        {
                            // The RT60 section is refreshed only for an SLM record in RT60 mode
                            // that already has at least one decay.
                            if (SlmRec.Mode == InstrumentMode.RT60
                                && SlmRec.MetaRec.Rt60DecayBlock.Decays.Count > 0)
                            {
                                UpdateRt60EnsembleSection(SlmRec);
                            }
                        }

                        // Success message
                        WeakReferenceMessenger.Default.Send(new MessagePayload("SpreadsheetLoaded", xlsxFileName));
                        // The delete-files dialog is requested only after a successful open of an
                        // xlsx file.
                        WeakReferenceMessenger.Default.Send(new MessagePayload("CallDeleteFilesDialog", ""));
                    }
                }
                else
                {
                    // A non-xlsx name gets a new blank workbook that is never attached to the
                    // view, so the view keeps its previous workbook and no load messages are sent.
                    workbook = Factory.GetWorkbook();
                }
                // Reaching this line means no exception was thrown, so the result stays true.
                result = true;
            }
            catch (OutOfMemoryException oomex)
            {
                _ = oomex.ToFullExceptionString();
                // On out-of-memory the file is handed to an external app if a launcher is
                // registered, the load is signalled with an empty name, and the result stays true.
                if (Ioc.Default
                    .TryGetInstance(out IDefaultAppLauncher? appLauncher))
                {
                    appLauncher!.LaunchAppForFile(xlsxFileName);
                }
                WeakReferenceMessenger.Default.Send(new MessagePayload("SpreadsheetLoaded", ""));
            }
            catch (Exception ex)
            {
                string ss = ex.ToFullExceptionString();
                var msg = Resources.GIDS_SPREADSHEET_FAILED_OPEN + "  Trying to Open: " + xlsxFileName + _cr + ss;
                WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMsgBox", msg));
                result = false;
                // Unlike the out-of-memory path, this one reports the file name and then asks for
                // the active tab to be closed.
                WeakReferenceMessenger.Default.Send(new MessagePayload("SpreadsheetLoaded", xlsxFileName));
                WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", "Active"));
            }

            if (LDWorkbookView != null)
            {
                try
                {
                    LDWorkbookView.GetLock();
                    foreach (IWorksheet sheet in LDWorkbookView.ActiveWorkbook.Worksheets)
                    {
                        // Every sheet gets its used columns auto-fitted before the special width
                        // is applied.
                        sheet.UsedRange.Columns.AutoFit();
                        if (sheet.Name == Resources.GIDS_TIME_HISTORY
                            || sheet.Name == Resources.GIDS_measurementHistory)
                        {
                            int lastCol = sheet.UsedRange.ColumnCount;
                            // isHvm is a nullable bool that is null when HvmRec or its Model is
                            // null, so the != true test treats a missing record the same as a
                            // non-HVM one, and the column is widened.
                            var isHvm = HvmRec?.Model?.Contains("HVM");
                            if (isHvm != true)
                            {
                                // Cells is zero-based. With five used columns starting at A,
                                // lastCol is 5 and index 4 selects column E.
                                IRange column = sheet.Cells[0, lastCol - 1].EntireColumn;
                                column.ColumnWidth = 80;
                                column.WrapText = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Formatting failures are dropped; the lock is still released by the finally
                    // block.
                    _ = ex.ToFullExceptionString();
                }
                finally
                {
                    LDWorkbookView.ReleaseLock();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false on any caught failure after showing a message. When the workbook is
        /// unmodified and forceWrite is false, the file at sourcePath is copied instead of
        /// re-saving the workbook.
        /// </summary>
        public bool SaveSpreadsheetToFile(string sourcePath,
                                          string destPath,
                                          bool forceWrite = false)
        {
            bool result = true;

            try
            {
                if (LDWorkbookView.ActiveWorkbook.IsModified || forceWrite)
                {
                    try
                    {
                        LDWorkbookView.GetLock();
                        // The Open XML format is written whatever extension destPath has.
                        LDWorkbookView.ActiveWorkbook.SaveAs(destPath, FileFormat.OpenXMLWorkbook);
                    }
                    finally
                    {
                        LDWorkbookView.ReleaseLock();
                    }

                    destPath.GrantAccessToFile();       // Covers case of overlaying an existing file

                }
                else
                {
                    // User has made no changes to the spreadsheet, so no need to 
                    // resave it. Mark it unmodified and copy the file, preserving any 
                    // existing notes.
                    IsModified = false;
                    // When sourcePath equals destPath, the file is left in place and the copy
                    // step is skipped.
                    if (sourcePath != destPath && File.Exists(destPath))
                    {
                        // File.Copy without an overwrite flag throws if the destination exists, so
                        // the old file is deleted first.
                        File.Delete(destPath);
                    }

                    if (sourcePath != destPath)
                    {
                        File.Copy(sourcePath, destPath);
                    }

                    // Both branches grant access on destPath, so a copied file gets the same
                    // treatment as a saved one.
                    destPath.GrantAccessToFile();
                }
            }
            catch (Exception ex)
            {
                string ss = string.Empty;
                // The message text picks the user-facing string: a sharing violation maps to the
                // already-open text and an existing-file error to the can't-delete text. Anything
                // else gets the generic save text, and then destPath is deleted; File.Delete does
                // not throw when the file is absent.
                if (ex.Message.Contains("is being used by another process"))
                {
                    ss = Resources.GIDS_SPREADSHEET_ALREADY_OPEN;
                }
                else if (ex.Message.Contains("already exists"))
                {
                    ss = Resources.GIDS_SPREADSHEET_CANT_DELETE;
                }
                else
                {
                    ss = string.Format(Resources.GIDS_SPREADSHEET_ERROR_DURING_SAVE, ex.Message);
                    File.Delete(destPath);
                }

                WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMsgBox", ss));
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Prefers SpartanRec over SlmRec, and HvmRec is never written here.
        /// ConvertRecToILDRecordWithMeta uses a different order: SlmRec first, then SpartanRec and
        /// HvmRec.
        /// </summary>
        public void UpdateGeneralInfoInSpreadsheet()
        {
            if (LDWorkbookView != null)
            {
                try
                {
                    LDWorkbookView.GetLock();
                    // The cast gives both operands of ?? the same interface type.
                    ILDRecordWithMetaRecord<IMetaDataRecord>? rec = SpartanRec ?? (ILDRecordWithMetaRecord<IMetaDataRecord>?)SlmRec;
                    if (rec != null)
                    {
                        UpdateGeneralInfo(rec!);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is dropped, and the lock is released in finally.
                    string ss = ex.Message;
                }
                finally
                {
                    LDWorkbookView.ReleaseLock();
                }
            }
        }



        /// <summary>
        /// This is the reverse of UpdateGeneralInfoInSpreadsheet: it copies the summary cells back
        /// into the loaded record under the view lock.
        /// </summary>
        private void GetGeneralInfoFromSpreadsheet()
        {
            if (LDWorkbookView != null)
            {
                try
                {
                    LDWorkbookView.GetLock();
                    var rec = ConvertRecToILDRecordWithMeta();
                    GetGeneralInfo(rec);
                }
                catch (Exception ex)
                {
                    string ss = ex.Message;
                }
                finally
                {
                    LDWorkbookView.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Returns null when no record is loaded.
        /// </summary>
        private ILDRecordWithMetaRecord<IMetaDataRecord> ConvertRecToILDRecordWithMeta()
        {
            ILDRecordWithMetaRecord<IMetaDataRecord>? retVal = null;
            if (SlmRec != null)
            {
                retVal = SlmRec;
            }
            else if (SpartanRec != null)
            {
                retVal = SpartanRec;
            }
            else if (HvmRec != null)
            {
                retVal = HvmRec;
            }

            return retVal;
        }
        /// <summary>
        /// Acts only when the active sheet is the summary, matched by the literal name or the
        /// resource name. UpdateGeneralInfo, by contrast, looks the summary sheet up by its
        /// resource name, whichever sheet is active.
        /// </summary>
        private void GetGeneralInfo(ILDRecordWithMetaRecord<IMetaDataRecord> rec)
        {
            if (LDWorkbookView.ActiveWorksheet.Name == "Summary"
                || LDWorkbookView.ActiveWorksheet.Name == Resources.GIDS_summary)

            {
                IRange cells = LDWorkbookView.ActiveWorksheet.Cells;
                string temp = string.Empty;

                var meta = rec.MetaRec;
                if (meta?.GeneralBlock == null)
                {
                    // GeneralBlock is created before any field comparison, so the metadata record
                    // has one afterwards even if nothing changed.
                    meta!.GeneralBlock = new GeneralMetaBlock();
                }
                // Null fields become empty strings so they compare equal to blank cells. For
                // example, a null User and an empty B cell both give "", and the metadata is not
                // flagged. GenInfoNote is normalized but not read back here.
                rec.User = rec.User ?? string.Empty;
                rec.Location = rec.Location ?? string.Empty;
                rec.JobDescription = rec.JobDescription ?? string.Empty;
                rec.GenInfoNote = rec.GenInfoNote ?? string.Empty;

                // The address is column B plus the record's row, so a UserRow of 3 reads B3. Text
                // is the cell's displayed text, while UpdateGeneralInfo compares Value.ToString().
                temp = (cells["B" + rec.UserRow].Text ?? string.Empty);
                if (rec.User != temp)
                {
                    rec.User = temp;
                    // The metadata is flagged only when a field actually differs from its cell.
                    meta!.IsModified = true;
                }

                temp = (cells["B" + rec.LocationRow].Text ?? string.Empty);
                if (rec.Location != temp)
                {
                    rec.Location = temp;
                    meta!.IsModified = true;
                }

                temp = (cells["B" + rec.JobDescriptionRow].Text ?? string.Empty);
                if (rec.JobDescription != temp)
                {
                    rec.JobDescription = temp;
                    meta!.IsModified = true;
                }

            }
        }

        /// <summary>
        /// Writes User, Location and JobDescription into column B of the summary sheet only where
        /// the cell differs. It then updates the note row and raises IsModified if anything was
        /// written.
        /// </summary>
        private void UpdateGeneralInfo(ILDRecordWithMetaRecord<IMetaDataRecord> rec)
        {
            // modified is never reassigned, so tmod |= modified sets tmod to true as soon as any
            // one cell is rewritten.
            bool modified = true;
            IWorksheet sheet = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_summary];
            if (rec != null && sheet != null && sheet.Cells != null)
            {
                IRange cells = sheet.Cells;
                // tmod starts from the current IsModified, so the flag can only rise. If
                // IsModified is false and only Location differs, tmod becomes true and so does
                // IsModified. If nothing differs, IsModified stays false.
                bool tmod = IsModified;
                string cellid = $"B{rec.UserRow}";
                if ((cells[cellid].Value?.ToString() ?? string.Empty) !=
                    (rec.User ?? string.Empty))
                {
                    cells[cellid].Value = rec.User ?? string.Empty;
                    tmod |= modified;
                }

                cellid = $"B{rec.LocationRow}";
                if ((cells[cellid].Value?.ToString() ?? string.Empty) !=
                    (rec.Location ?? string.Empty))
                {
                    cells[cellid].Value = rec.Location ?? string.Empty;
                    tmod |= modified;
                }

                cellid = $"B{rec.JobDescriptionRow}";
                if ((cells[cellid].Value?.ToString() ?? string.Empty) !=
                    (rec.JobDescription ?? string.Empty))
                {
                    cells[cellid].Value = rec.JobDescription ?? string.Empty;
                    tmod |= modified;
                }

                // The note row is updated even when none of the three cells changed.
                DrasaVexView.UpdateSummaryNoteRow(LDWorkbookView, rec);
                IsModified |= tmod;
            }
        }


        private void ApplyEditBands(IHvmRecord? rec)
        {
            // The HVM overload passes its slot count and its missing-summary flag.
            if (rec != null) { ApplyEditBands(DeviceType.Hvm, rec.NumberOfTimeSlots, rec.MissingSummary); }
        }

        private void ApplyEditBands(SlmRecord? rec)
        {
            // SLM records use the time-history manager's record count and never rebuild the
            // summary.
            if (rec != null) { ApplyEditBands(DeviceType.Slm, rec.THMngr.NumTHRecords, false); }
        }

        private void ApplyEditBands(SpartanRecord? rec)
        {
            // Spartan records use the length of their time-history list and never rebuild the
            // summary.
            if (rec != null) { ApplyEditBands(DeviceType.Spartan, rec.TimeHistory.Count, false); }
        }

        private void ApplyEditBands(DeviceType devType, int numTimeSlots, bool missingSummary)
        {
            string const1 = Resources.GIDS_summary;
            string const2 = Resources.GIDS_TIME_HISTORY;
            // _includedIntervals is set before the lock is taken, so it keeps numTimeSlots even if
            // the sheets are missing or a later step throws.
            _includedIntervals = numTimeSlots;

            try
            {
                LDWorkbookView.GetLock();

                try
                {
                    IWorksheet? summary = LDWorkbookView.ActiveWorkbook.Worksheets[const1];
                    IWorksheet? timeHist = LDWorkbookView.ActiveWorkbook.Worksheets[const2];

                    // If either sheet is missing, no bands are applied, but the finally block
                    // still clears both modified flags.
                    if (timeHist != null && summary != null)
                    {
                        // This branch depends on SpartanRec being loaded, not on devType, so any
                        // call while a Spartan record is present applies its bands and returns.
                        if (SpartanRec != null)
                        {
                            if (SpartanRec.MetaRec.EditBandBlock.EditBands.Count > 0)
                            {
                                DeviceType devtype = DeviceType.Spartan;
                                int numeditBands = SpartanRec.MetaRec.EditBandBlock.EditBands.Count();

                                int count = 0;
                                foreach (var kvp in SpartanRec.MetaRec.EditBandBlock.EditBands)
                                {
                                    // A zero BeginTime means the stored index Begin is used as is.
                                    // Otherwise the time is mapped to a time-history index. For
                                    // example, BeginTime 0 with Begin 12 gives 12. The end index
                                    // follows the same rule.
                                    int beginTime =
                                        kvp.Value.BeginTime == 0 ?
                                        kvp.Value.Begin :
                                        SpartanRec.FindIndexOfTimeHistEntry(kvp.Value.BeginTime);

                                    int endTime = kvp.Value.EndTime == 0 ?
                                        kvp.Value.End :
                                        SpartanRec.FindIndexOfTimeHistEntry(kvp.Value.EndTime);

                                    switch (kvp.Value.Action)
                                    {
                                        case EditBandAction.Offset:
                                            // lastBand is true only for the last band in
                                            // enumeration order. With three bands, count runs 0,
                                            // 1, 2, so only the call where count is 2 passes true.
                                            AdjustSection(kvp.Value.Id,
                                                    beginTime,
                                                    endTime,
                                                    true,
                                                    kvp.Value.Offset,
                                                    kvp.Value.PrevOffset,
                                                    devtype,
                                                 exclude: false,
                                                 lastBand: count == (numeditBands-1));
                                            break;
                                        case EditBandAction.Exclude:
                                            // Exclude bands go through the same call as Offset
                                            // bands, except that exclude is true. Any other
                                            // action leaves the band unapplied, but count still
                                            // advances.
                                            AdjustSection(kvp.Value.Id,
                                                 beginTime,
                                                 endTime,
                                                 true,
                                                 kvp.Value.Offset,
                                                 kvp.Value.PrevOffset,
                                                 devtype,
                                                 exclude: true,
                                                 lastBand: count == (numeditBands-1));
                                            break;
                                    }
                                    count++;
                                }
                            }

                            // Returning here still runs the finally block, which clears the flags
                            // and releases the lock; the overlays are left untouched.
                            return;
                        }
                        // Find the edits and put them into the
                        // Time History sheet

                        _exclusionsOverlay ??= new int[numTimeSlots+1];
                        // ??= allocates only when the field is null, with numTimeSlots+1 entries.
                        // An existing array is kept as it is.
                        _offsetOverlay ??= new float[numTimeSlots+1];

                        if (missingSummary && devType == DeviceType.Hvm)
                        {
                            // An HVM record without a summary gets one rebuilt from the sheet, and
                            // HvmRec is then filled from _summaryData.
                            RecalculateHvmSummary(summary);
                            HvmRec!.PopulateSummary(_summaryData!);
                        }

                        // The lifted comparison is false when _hvmRec or its EditBands is null, so
                        // the loop still runs. Only a non-null _hvmRec whose band count is zero
                        // skips it.
                        if (_hvmRec != null && _hvmRec?.EditBands?.Count <= 0)
                        {
                            // Do Nothing
                        }
                        else
                        {
                            for (int row = 0; row < numTimeSlots; row++)
                            {
                                if (_exclusionsOverlay[row] != 0)
                                {
                                    // Slot indices are zero-based while A1-style rows start at 1
                                    // and row 1 is skipped, so slot 0 maps to A2 and slot 5 to A7.
                                    timeHist.Cells["A" + (row + 2)].Rows.Hidden = true;
                                }

                                // Offsets are applied only for HVM, and the summary is
                                // recalculated after every offset row. With three offset rows it
                                // is recalculated three times.
                                if (_offsetOverlay[row] != 0 && devType == DeviceType.Hvm)
                                {
                                    UpdateHvmTimeHistoryRow(timeHist, row);
                                    RecalculateHvmSummary(summary);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Both flags are cleared so that applying the stored bands does not count as
                    // an unsaved change, even when an exception escaped the inner block.
                    LDWorkbookView.ActiveWorkbook.IsModified = false;
                    IsModified = false;
                    LDWorkbookView.ReleaseLock();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are dropped.
                string ss = ex.Message;
            }
        }
    }
}
