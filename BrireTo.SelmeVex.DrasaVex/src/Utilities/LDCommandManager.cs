using BrireTo.SDK.MimeMex;
using SpreadsheetGear;
using SpreadsheetGear.Commands;
using SpreadsheetGear.Windows.Controls;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.DrasaVex.Utilities
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    public class LDCommandManager : CommandManager 
    {
        DrasaVex _drasaVexVM;
        WorkbookView _workbookView;
        public LDCommandManager(WorkbookView workbookView, DrasaVex drasaVex) : base(workbookView.ActiveWorkbookSet)
        {
            _drasaVexVM = drasaVex;
            _workbookView = workbookView;
        }
        public override Command CreateCommandPaste(IRange range)
        {
            // range[0, 0] is the range's top-left cell, so a multi-cell selection collapses to it.
            range = range[0, 0];
            // Return our MyPasteValueCommand which will paste a single value
            // into the top left cell of the range.
            return new LDCommandManager.MyPasteValueCommand(_drasaVexVM, range);
        }

        /// <summary>
        /// This method is relevant when you copy from Excel and press the PasteSpecial>Values option
        /// Potentially also pasting without flying over the actual data itself.
        /// </summary>
        /// <param name="range"></param>
        /// <param name="pasteType"></param>
        /// <param name="pasteOperation"></param>
        /// <param name="skipBlanks">Not relevant for this usage</param>
        /// <param name="transpose">Not relevant for this usage</param>
        /// <returns></returns>
        public override Command CreateCommandPasteSpecial(IRange range, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose)
        {
            range = range[0, 0];
            // The command manager passes to this method the PasteType and PasteOperation that 
            // would normally be used, but we know that we want to paste the value, 
            // so we ignore the rest and create our MyPasteValueCommand.
            return new LDCommandManager.MyPasteValueCommand(_drasaVexVM, range);
        }

        /// <summary>
        /// Commands are typically derived from CommandRange which bracket the execution of Command.Execute()
        /// with calls to OnBeforeExecute() and OnAfterExecute().
        /// CommandRange provides a Range property which represents the Range of cells that will be affected.
        /// </summary>
        public class MyPasteValueCommand : CommandRange
        {
            DrasaVex _drasaVexVM;
            readonly string _cr = Environment.NewLine;
            public MyPasteValueCommand(DrasaVex drasaVexVM, IRange range) : base(range){ _drasaVexVM = drasaVexVM; }

            /// <summary>
            /// In this override of the abstract DisplayText property we return a constant to demonstrate how
            /// to inspect the range on which the command will operate, but you would probably return a string
            /// which describes the effects of the command, such as "Center & Bold"
            /// </summary>
            public override string DisplayText => @"My Paste Value Command";
            protected override bool Execute()
            {
                string textData = string.Empty;
                // Permission is checked against the view's current state rather than Range. When
                // it is refused, the command returns false and changes nothing.
                bool c = _drasaVexVM.IsEditAllowed(_drasaVexVM.LDWorkbookView);
                bool success = false;
                if (c)
                {
                    try
                    {
                        textData = (string)Clipboard.GetData(DataFormats.Text);
                        // For example, "a\r\nb\tc" becomes "a  ↲  b  c". Empty clipboard text
                        // makes Replace throw, and the command returns false.
                        textData = textData.Replace("\r", "").Replace("\n", "  ↲  ").Replace("\t", "  ");
                        Range.Value = textData;
                        _drasaVexVM.InsertCommentFromSpreadsheet(textData, string.Empty);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                return success;
            }

            /// <summary>
            /// Undo and redo restore the cell values of Range only; the comment passed to the view
            /// model is outside that snapshot.
            /// </summary>
            public override CommandUndoSupport UndoSupport { get { return CommandUndoSupport.UndoAndRedo; } }

            protected override CommandRangeUndoFlags UndoFlags { get { return CommandRangeUndoFlags.AffectsCellValues; } }
        }
    }
}
