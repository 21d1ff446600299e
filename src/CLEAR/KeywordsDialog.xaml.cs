using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CLEAR
{
    /// <summary>
    /// Represents the dialog for managing keywords in the application.
    /// Allows users to view, add, and delete keywords.
    /// </summary>
    public partial class KeywordsDialog : Window
    {
        /// <summary>
        /// Gets or sets the collection of keywords displayed in the dialog.
        /// </summary>
        public ObservableCollection<Keyword> Keywords { get; set; } = new ObservableCollection<Keyword>();

        /// <summary>
        /// The dialog edits Keyword wrappers rather than MainWindow.Keywords itself, so Cancel
        /// leaves the shared list untouched.
        /// </summary>
        public KeywordsDialog()
        {
            InitializeComponent();

            foreach (string k in MainWindow.Keywords)
                Keywords.Add(new Keyword(k));

            // Setting the window as its own DataContext lets the XAML binding to Keywords resolve
            // to the property above.
            this.DataContext = this;

        }

        /// <summary>
        /// Makes MainWindow.Keywords the dialog's list, so deleted and edited keywords take effect.
        /// Duplicates in the grid are added once.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;

            MainWindow.Keywords.Clear();
            foreach (Keyword keyword in Keywords)
                if (!MainWindow.Keywords.Contains(keyword.Text))
                    MainWindow.Keywords.Add(keyword.Text);

            Close();
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The new empty row is selected and put straight into edit mode so the user can type
        /// immediately.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            Keywords.Add(new Keyword(String.Empty));
            KeywordsDataGrid.SelectedItem = Keywords.Last();
            KeywordsDataGrid.ScrollIntoView(KeywordsDataGrid.SelectedItem);
            KeywordsDataGrid.Focus(); // Ensure the DataGrid has focus
            // Cell content exists only once the row has been generated. If it has not, the row
            // stays selected but is not edited.
            if (KeywordsDataGrid.Columns[0].GetCellContent(KeywordsDataGrid.SelectedItem)?.Parent
                   is DataGridCell cell)
            {
                KeywordsDataGrid.CurrentCell = new DataGridCellInfo(cell);
                KeywordsDataGrid.BeginEdit();
            }
        }

        /// <summary>
        /// The index is taken before removal so the selection moves to the previous row. Deleting
        /// the first row selects the new first row. With nothing selected, the index is -1, nothing
        /// is removed, and the first row is selected.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            Keyword selectedKeyword = KeywordsDataGrid.SelectedItem as Keyword;
            int index = Keywords.IndexOf(selectedKeyword);

            if (selectedKeyword != null)
                Keywords.Remove(selectedKeyword);

            if (Keywords.Count > 0)
            {
                index = index - 1;
                if (index < 0) index = 0;
                var keyword = Keywords[index];
                KeywordsDataGrid.SelectedItem = keyword;
                KeywordsDataGrid.ScrollIntoView(keyword);
            }
        }
    }
}
