/*
 * Holds the choice of fix policy in a modal dialog. The two radio handlers overwrite FixPolicy,
 * and the buttons set DialogResult, so the caller reads FixPolicy only after ShowDialog returns
 * true.
 */
using System.Windows;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.UI
{
    public partial class FixPolicyDialog : Window
    {
        /// <summary>
        /// Starts as Repair, so confirming without touching either radio button still yields
        /// Repair.
        /// </summary>
        public string FixPolicy { get; private set; } = FixPolicies.Repair;

        public FixPolicyDialog()
        {
            InitializeComponent();
        }

        private void RadioModify_Checked(object sender, RoutedEventArgs e)
        {
            FixPolicy = FixPolicies.Repair;
        }

        private void RadioReset_Checked(object sender, RoutedEventArgs e)
        {
            FixPolicy = FixPolicies.Reset;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog makes ShowDialog return this
            // value.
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
