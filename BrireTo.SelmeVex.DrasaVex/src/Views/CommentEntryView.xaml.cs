/*
 * Modal dialog for entering a comment. Comment is seeded with the existing text and bound through
 * DataContext, and OK and Cancel set DialogResult to true or false before closing.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.DrasaVex.Views
{
    public partial class CommentEntryView : Window
    {
        public string Comment { get; set; }
        public CommentEntryView(string existingComment = "")
        {
            InitializeComponent();
            Comment = existingComment;
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Places the caret after any pre-filled text so typing continues it.
            CommentText.CaretIndex = CommentText.Text.Length;
        }

        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
