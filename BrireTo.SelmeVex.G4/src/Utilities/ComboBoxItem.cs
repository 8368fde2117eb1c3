namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// T is limited to value types, so Value always holds a value and never null.
    /// </summary>
    public class ComboBoxItem<T> where T : struct
    {
        /// <summary>
        /// Initializes a new instance of the ComboBoxItem class.
        /// </summary>
        /// <param name="text">The text to display in the combo box</param>
        /// <param name="val">The value to return when the item is selected.</param>
        public ComboBoxItem(string text, T val)
        {
            Text = text;
            Value = val;
        }

        public string Text
        {
            get;
            set;
        }

        public T Value
        {
            get;
            set;
        }

        /// <summary>
        /// The combo box shows Text because it displays items through ToString when no display
        /// member is set.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }
}
