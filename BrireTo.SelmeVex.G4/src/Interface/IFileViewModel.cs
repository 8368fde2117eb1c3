/*
 * Extends the base file view model contract with disposal and a settable tooltip.
 */
using System;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace BrireTo.SelmeVex.G4.Interface
{
    public interface IFileViewModel : IFileViewModelBase , IDisposable
    {
        /// <summary>
        /// The new modifier hides the base ToolTipText member, so its setter is visible through
        /// this interface.
        /// </summary>
        new string ToolTipText { get; set; }
    }
}
