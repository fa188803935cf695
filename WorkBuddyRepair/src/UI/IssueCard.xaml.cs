using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.UI
{
    public partial class IssueCard : UserControl
    {
        private readonly Action? _onBadgeClick;

        /// <param name="onBadgeClick">
        /// When non-null, clicking the card's badge invokes this callback,
        /// and the view model is told that a shortcut recovery is available.
        /// </param>
        public IssueCard(RepairIssue issue, Action? onBadgeClick = null)
        {
            _onBadgeClick = onBadgeClick;
            this.DataContext = new IssueCardViewModel(issue, hasBadgeAction: onBadgeClick != null);
            InitializeComponent();
        }

        private void OnBadgeClick(object sender, MouseButtonEventArgs e)
        {
            _onBadgeClick?.Invoke();
        }
    }
}
