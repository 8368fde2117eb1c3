/*
 * Wraps a MessageBoxResult as event arguments, fixed at construction but still replaceable
 * afterwards through the public property.
 */
using System;
using System.Windows;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public class CalArgs: EventArgs
    {
        private MessageBoxResult _result;

        public CalArgs(MessageBoxResult calResult)
        {
            _result = calResult;
        }

        public MessageBoxResult Result
        {
            get => _result;
            // Any holder of these args can overwrite the constructor's result.
            set => _result = value;
        }
    }
}
