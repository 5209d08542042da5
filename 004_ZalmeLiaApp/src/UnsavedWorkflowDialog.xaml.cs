/*
 * A modal WPF window asks what to do with unsaved workflow changes. Each button stores a Choice
 * and sets DialogResult, which closes the window. Save Draft and Discard return true and Cancel
 * returns false, so callers read Choice after ShowDialog.
 */
using System.Windows;

namespace ZalmeLia.App
{
    public enum UnsavedWorkflowChoice
    {
        Cancel,
        SaveDraft,
        Discard
    }

    public partial class UnsavedWorkflowDialog : Window
    {
        public UnsavedWorkflowDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If the window closes without a button click, Choice keeps its default, Cancel, because
        /// Cancel is the enum's zero value.
        /// </summary>
        public UnsavedWorkflowChoice Choice { get; private set; }

        private void SaveDraft_Click(object sender, RoutedEventArgs e)
        {
            Choice = UnsavedWorkflowChoice.SaveDraft;
            DialogResult = true;
        }

        private void Discard_Click(object sender, RoutedEventArgs e)
        {
            Choice = UnsavedWorkflowChoice.Discard;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Choice = UnsavedWorkflowChoice.Cancel;
            DialogResult = false;
        }
    }
}
