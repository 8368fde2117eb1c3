/*
 * Progress state for an update: stage, message, bar, speed and display flags, plus a separate set
 * of bar, speed, visibility and message values for the unbundle step.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDConnectionStd;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IUpdateProgress
{
    UpdateProgressStage UpdateStage { get; set; }
    string UpdateProgressMessage { get; }
    int UpdateProgressBar { get; }
    double UpdateProgressSpeed { get; set; }

    bool ProgressIsIndeterminate { get; }
    bool ProgressBarIsVisible { get; }

    int UnbundleProgressBar { get; set; }
    double UnbundleProgressSpeed { get; set; }
    bool UnbundleProgressVisibility { get; set; }
    string UnbundleProgressMessage { get; set; }
}
