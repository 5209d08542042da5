/*
 * A modal WPF window offers three ways to handle a vehicle connection. Every button stores a
 * Choice and closes the window with DialogResult true, so callers tell the outcomes apart only by
 * Choice. They read Vin only when Choice is SubmitVin.
 */
using System.Linq;
using System.Windows;

namespace ZalmeLia.App
{
    public enum VehicleConnectionWizardChoice
    {
        PauseAutomation,
        SubmitVin,
        RetryConnection
    }

    public partial class VehicleConnectionWizardDialog : Window
    {
        /// <summary>
        /// Vin stays empty unless a VIN passes the check in SubmitVin_Click.
        /// </summary>
        public string Vin { get; private set; } = string.Empty;

        public VehicleConnectionWizardDialog()
        {
            InitializeComponent();
        }

        public VehicleConnectionWizardChoice Choice { get; private set; }

        private void SubmitVin_Click(object sender, RoutedEventArgs e)
        {
            // The input is trimmed and upper-cased before the check, so a 19-character entry with
            // one space at each end is tested as 17 characters. A failing entry shows the error
            // text and leaves the dialog open.
            var normalizedVin = VinTextBox.Text.Trim().ToUpperInvariant();

            if (normalizedVin.Length != 17 || !normalizedVin.All(char.IsLetterOrDigit))
            {
                VinErrorText.Text = "Enter a 17-character VIN using letters and numbers.";
                return;
            }

            Vin = normalizedVin;
            Choice = VehicleConnectionWizardChoice.SubmitVin;
            DialogResult = true;
        }

        private void RetryConnection_Click(object sender, RoutedEventArgs e)
        {
            Choice = VehicleConnectionWizardChoice.RetryConnection;
            DialogResult = true;
        }

        private void PauseAutomation_Click(object sender, RoutedEventArgs e)
        {
            Choice = VehicleConnectionWizardChoice.PauseAutomation;
            DialogResult = true;
        }
    }
}
