/*
 * Handles audio cell clicks, time-history shading and disposal for the workbook view. A cell whose
 * text names a sound or voice record is turned into a zero-based index, a sound type and an extra
 * value, which are passed to LDAudioPlayer.GridSoundCellClick. SpartanApplySpecialShading holds
 * the LDWorkbookView lock while it formats every time-history worksheet for a SpartanRecord, and
 * resets the static BumpPrevBandEnd to -1 at the start of each run. Dispose detaches the mouse
 * handler before disposing the views, then unregisters messages and disposes and clears the held
 * records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Legacy;
using SpreadsheetGear;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SelmeVex.DrasaVex;
public partial class DrasaVex : ObservableObject, IDrasaVex
{
    #region - Event Handling -


    // Helper method to check the right-clicked cell
    private void CheckForAudioRecord(IRange range, IWorksheet ws)
    {
        // The address is kept as text so its column letter can be swapped to reach neighbouring
        // cells on the same row.
        var address = range.Address.ToString();
        var entry = range.Entry; // 'Entry' is the text of the right-clicked cell
        int index = 0;

        // Both the English literals and the localized resource strings are accepted.
        if (entry.Contains("Sound Record") || entry.Contains("Voice Record")
            || entry.Contains(Resources.GIDS_SOUND_RECORD) || entry.Contains(Resources.GIDS_voiceRecord))
        {
            // For example, "Voice Record 3" has no "Sound" in it, so it plays as VoiceNoteFile.
            LDAudioPlayer.SoundType soundType = entry.Contains("Sound") ||
                entry.Contains(Resources.GIDS_SOUND_RECORD) ? LDAudioPlayer.SoundType.WavSoundFile : LDAudioPlayer.SoundType.VoiceNoteFile; // "Sound" or "Voice" decides the SoundType.

            // Now, let's try to parse the sound index from the entry string.
            //      - 'Parsing' the numeric part after the text.
            if (int.TryParse(new string(entry.Where(c => char.IsDigit(c)).ToArray()), out index))
            {
                // All digits in the entry are joined before parsing, so "Sound Record 12" gives
                // 12. On the event history sheet this number is then replaced by the value in
                // column B.
                if (ws.Name == Resources.GIDS_mm_eventHistory)
                {
                    // Every "H" in the address becomes "B", so "$H$5" turns into "$B$5", the same
                    // row in column B.
                    var eventAddress = address.Replace("H", "B");
                    index = (int)Math.Round((double)ws.Cells[eventAddress].Value);
                    var sndAddress = address.Replace("H", "C");
                    // The column C value is passed on unchanged as the third argument, and the
                    // column B value is made zero-based before the call.
                    var indexDiv2 = (double)ws.Cells[sndAddress].Value;

                    LDAudioPlayer.GridSoundCellClick(index - 1, soundType, indexDiv2);
                    return;
                }

                index = (index > 0) ? index - 1 : index; // Indices are 0-based in most programming contexts.

                // Outside the event history sheet the third argument is always 0. For example,
                // "Voice Record 1" is played as index 0.
                LDAudioPlayer.GridSoundCellClick(index, soundType, 0);


            }
        }
    }

        #endregion

        #region Event Emitters

        /// <summary>
        /// This is static, so all instances share it. It is set to -1 at the start of each shading
        /// run.
        /// </summary>
        public static int BumpPrevBandEnd = -1;
    /// <summary>
    /// Colours the header row, marks stop and overload rows, and on models containing "730" marks
    /// bump rows and long gaps between motion entries.
    /// </summary>
    private void SpartanApplySpecialShading(SpartanRecord record)
    {
        // lastMotionDetectedRow starts at the header row (0), so the first gap is measured from
        // row 1.
        int consecutiveCount = 0, lastMotionDetectedRow = 0;
        // For example, a highest mapped column of 7 gives numCols 8.
        int numCols = (int)record.MetricMetaMapping.Max(m => m.Column) +1;


        // Reset bump state per model run.
        BumpPrevBandEnd = -1;
        
        // Obtain a lock on the display controll before updating it.
        try
        {
            // The lock is taken inside the try, so the finally block releases it on every path.
            LDWorkbookView.GetLock();

            for (int sheetIDX = 0, wsCount = LDWorkbookView!.ActiveWorkbook.Worksheets.Count; sheetIDX < wsCount; sheetIDX++)   // Do for each Worksheet
            {
                if (LDWorkbookView.ActiveWorkbook.Worksheets[sheetIDX].Name.Contains(Resources.GIDS_TIME_HISTORY))
                {
                    var ws = LDWorkbookView.ActiveWorkbook.Worksheets[sheetIDX];

                    // The row count includes header row 0, which the row loop below skips.
                    var numRows = ws.UsedRange.RowCount;
                    var numColumns = ws.UsedRange.ColumnCount;

                    ws.Cells[1, 0].Select();       //Simulate opening the workbook look
                    ws.WindowInfo.FreezePanes = true;

                    // Column numCols is one past the highest mapped metric column.
                    ws.Cells[0, numCols].Rows.HorizontalAlignment = HAlign.Left;

                    ws.Cells[0, 0, 0, numCols].Font.Bold = true;
                    ws.Cells[0, 0, 0, numCols].Interior.Color = Color.FromArgb(255, 41, 70, 127);
                    ws.Cells[0, 0, 0, numCols].Font.Color = Colors.GhostWhite;

                    // A missing metric maps to column 0, the first column. Flash, speaker and
                    // metricIdx columns are guarded by "> 0", so without the protocol metric the
                    // overload test is skipped.
                    int metricIdx = (int)(record.MetricMetaMapping.Where(x => x.Id == MetricId.Overload).FirstOrDefault()?.Column ?? 0);
                    int flashOkIdx = (int)(record.MetricMetaMapping.Where(m => m.Id == MetricId.Bump).FirstOrDefault()?.Column ?? 0);
                    int speakerOkIdx = (int)(record.MetricMetaMapping.Where(m => m.Id == MetricId.Motion).FirstOrDefault()?.Column ?? 0);

                    #region Logic to check if motion was detected for X minutes of no-motion
                    // In each row, the stop check runs before the overload check, so an overload
                    // label can replace column 0 on a stop row.
                    for (int rowIDX = 1; rowIDX < numRows; rowIDX++)
                    {
                        if (record.Model.Contains("730"))
                        {
                            // The interpolation turns a null cell into an empty string, so a null
                            // cell and an empty cell are both skipped.
                            if (flashOkIdx > 0 && !String.IsNullOrEmpty($"{ws.Cells[rowIDX, flashOkIdx].Value}"))
                            {
                                ws.Cells[rowIDX, flashOkIdx, rowIDX, flashOkIdx].Interior.Color = Color.FromArgb(255, 255, 153, 0);
                                // Apply a band exclusion zone around this row.
                                ApplyBumpExclusionBand(record, ws, rowIDX);
                            }
                            if (speakerOkIdx > 0)     //If there is valid time history event column data then
                            {
                                // The check runs before the current row is read. For example, with
                                // a period of 5 and the last motion at row 10, it fires at row 17,
                                // shades rows 11–16 and writes the three words into rows 11–13.
                                if (consecutiveCount > SpartanG4Options.NoMotionWarningPeriod)
                                {
                                    ws.Cells[lastMotionDetectedRow + 1, speakerOkIdx, rowIDX - 1, speakerOkIdx].Interior.Color = Colors.LemonChiffon;
                                    ws.Cells[lastMotionDetectedRow + 1, speakerOkIdx, lastMotionDetectedRow + 3, speakerOkIdx].Font.Color = Colors.DarkGray;
                                    ws.Cells[lastMotionDetectedRow + 1, speakerOkIdx, lastMotionDetectedRow + 3, speakerOkIdx].Font.Size = 10;
                                    ws.Cells[lastMotionDetectedRow + 1, speakerOkIdx].Value = Resources.GIDS_NO;
                                    ws.Cells[lastMotionDetectedRow + 2, speakerOkIdx].Value = Resources.GIDS_motion;
                                    ws.Cells[lastMotionDetectedRow + 3, speakerOkIdx].Value = Resources.GIDS_detected;
                                    consecutiveCount = 0;
                                }
                                // The counter goes up for every row and is set back to 0 when the
                                // current row holds a motion value.
                                consecutiveCount++;
                                if (ws.Cells[rowIDX, speakerOkIdx]?.Value != null)
                                {
                                    if (!String.IsNullOrEmpty($"{ws.Cells[rowIDX, speakerOkIdx].Value}"))  //There is a Motion Detected event on this row
                                    {
                                        lastMotionDetectedRow = rowIDX;
                                        consecutiveCount = 0;   //Reset counter
                                    }
                                }
                            }
                        }
                        #region - ABORTED Conditional Formatting as Duration Y entries were not being ignored so decided to delete from display thus not confusing the reader!

                        if (ws.Cells[rowIDX, 0].Value is not null)
                        {
                            if ((string)ws.Cells[rowIDX, 0].Value == Resources.GIDS_stop1)
                            {
                                // On a stop row, columns 2 to 11 are cleared.
                                ws.Cells[rowIDX, 2, rowIDX, 11].Value = string.Empty;
                            }
                        }
                        #endregion

                        if (metricIdx > 0 && !string.IsNullOrEmpty($"{ws.Cells[rowIDX, metricIdx].Value}"))
                        {
                            // Column 0 is overwritten with the overload text whenever the overload
                            // column has a value.
                            ws.Cells[rowIDX, 0].Interior.Color = Colors.DarkRed;
                            ws.Cells[rowIDX, 0].Value = Resources.GIDS_overload;
                            ws.Cells[rowIDX, 0].Font.Color = Colors.LightGray;
                            ws.Cells[rowIDX, 0].Font.Size = 10;
                        }
                    }
                    // The column at index numColumns, counted from the used range, is
                    // right-aligned.
                    ws.Cells[0, numColumns].EntireColumn.HorizontalAlignment = HAlign.Right;
                    #endregion
                }
            }
        }
        catch (Exception e) { var eMsg = e.Message; }
        finally
        {
            // Make sure its always released..
            LDWorkbookView.ReleaseLock();
        }
    }

    /// <summary>
    /// Holds one metric's name, ids, count, list of values, and sample counts keyed by a sorted
    /// double.
    /// </summary>
    private class LnMetric
    {
        public string? MetricName { get; set; }
        public THOptionId MetricID { get; set; }
        public TimeHistoryMetric?  THMetric { get; set; } 
        public int Count { get; set; }
        public List<double>? LnArray { get; set; }

        public SortedDictionary<Double, int> SampleCountsList { get; set; }
    }
    #endregion Supporting Records and Structs

    /// <summary>
    /// Forwards to Dispose(true) so that managed members are released.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        // _disposedValue makes repeated calls do nothing, and it is set whether or not disposing
        // is true.
        if (!_disposedValue)
        {
            if (disposing)
            {
                // The handler is detached before the view is disposed and set to null.
                LDWorkbookView!.PreviewMouseUp -= DataViewSpreadSheet_MouseUp;

                LDWorkbookView?.Dispose(); LDWorkbookView = null;
                DrasaVexView?.Dispose(); DrasaVexView = null;

                // The audio player is only set to null here, not disposed.
                LDAudioPlayer = null;

                // Unregister all messaging..
                WeakReferenceMessenger.Default.Unregister<MessagePayload>(this);

                // Each record is disposed and then cleared, so a later null check shows that it
                // has been released.
                ModifiedSlmRecord?.Dispose(); ModifiedSlmRecord = null;
                ModifiedHvmRecord?.Dispose(); ModifiedHvmRecord = null;
                SlmRec?.Dispose(); SlmRec = null;
                HvmRec?.Dispose(); HvmRec = null;
                SpartanRec?.Dispose(); SpartanRec = null;
            }
            _disposedValue = true;
        }
    }

}
