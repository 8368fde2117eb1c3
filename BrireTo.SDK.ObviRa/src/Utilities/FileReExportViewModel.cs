/*
 * Dialog view model holding a nullable collection of re-export entries, a three-state nullable
 * Result and an IsModal flag for the dialog service.
 */
using System.Collections.ObjectModel;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.ObviRa.Models;

namespace BrireTo.SDK.ObviRa.Utilities;

public class FileReExportViewModel : ICustomDialogViewModel
{
    public ObservableCollection<FileReExportModel>? Files { get; set; }

    public bool? Result { get; set; }

    public bool IsModal { get; set; }
}
