// Stand-in for SpreadsheetGear (commercial, not served by any registry here): the command manager
// runs commands directly (no undo stack), with only the members the suite calls.
namespace SpreadsheetGear.Commands
{
    public enum CommandUndoSupport { None, Undo, UndoAndRedo }

    [System.Flags]
    public enum CommandRangeUndoFlags { None = 0, AffectsCellValues = 1, AffectsCellFormats = 2 }

    public abstract class Command
    {
        public abstract string DisplayText { get; }
        public virtual CommandUndoSupport UndoSupport => CommandUndoSupport.None;
        protected abstract bool Execute();
        internal bool Run() => Execute();
    }

    public abstract class CommandRange : Command
    {
        protected CommandRange(IRange range) => Range = range;
        public IRange Range { get; }
        protected virtual CommandRangeUndoFlags UndoFlags => CommandRangeUndoFlags.None;
    }

    public class CommandManager
    {
        public CommandManager(IWorkbookSet workbookSet) => WorkbookSet = workbookSet;
        public IWorkbookSet WorkbookSet { get; }

        public virtual Command CreateCommandPaste(IRange range) => null;
        public virtual Command CreateCommandPasteSpecial(IRange range, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose) => null;

        /// <summary>Runs the command under the workbook set's lock.</summary>
        public bool Execute(Command command)
        {
            WorkbookSet.GetLock();
            try { return command?.Run() ?? false; }
            finally { WorkbookSet.ReleaseLock(); }
        }
    }
}
