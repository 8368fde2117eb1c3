/*
 * Pairs one file summary with its record for data binding. The constructor takes the file's path
 * and name and keeps the record, and Done reads and writes the Issue20389 flag on the record's
 * metadata, saving it to file and raising a change notice on each set.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.ObviRa.Entities;
using System.IO;

namespace BrireTo.SDK.ObviRa.Models
{
    public class FileReExportModel : ObservableObject
    {
        public String? FileName { get; private set; }

        public String? FilePath { get; private set; }

        public ISpartanRecord? Record { get; }

        public Boolean Done
        {
            get
            {
                return Record.MetaRec.Issue20389;
            }
            set
            {
                Record.MetaRec.Issue20389 = value;
                // Saving comes before the notice, so a view that reacts to the change sees a flag
                // already written to file.
                Record.MetaRec.WriteToFile();
                OnPropertyChanged("Done");
            }
        }

        public FileReExportModel(FileSummary file, ISpartanRecord record)
        {
            // Path.GetFileName keeps only the last segment, so "C:\data\scan.txt" gives
            // "scan.txt".
            FileName = Path.GetFileName(file.FilePath);
            FilePath = file.FilePath;
            Record = record;
        }
    }
}
