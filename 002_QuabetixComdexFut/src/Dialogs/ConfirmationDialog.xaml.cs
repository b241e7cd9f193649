/*
 * Shows a modal-style message window whose title is the headline and whose body is the message,
 * with an accept button that only closes it. ActivateLink, called after construction and before
 * Show, reveals a second button that closes the dialog and then opens the given URL through the
 * shell. Without that call, the link button stays hidden.
 */
using MahApps.Metro.Controls;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Quabetix.Comdex.Fut.Dialogs
{
    public partial class ConfirmationDialog : MetroWindow
    {
        public ConfirmationDialog(String headline, String message)
        {
            InitializeComponent();
            Title = headline;
            textMessage.Text = message;
            btnLinkButton.Visibility = Visibility.Hidden;
            
            Activated += ConfirmationDialog_Activated;
        }

        public void ActivateLink(string linkButtonTitle, string url)
        {
            btnLinkButton.Visibility = Visibility.Visible;
            btnLinkButton.Content = linkButtonTitle;
            // Handlers accumulate: every ActivateLink call adds one more, and a single click runs
            // each of them in order.
            btnLinkButton.Click += (s, x) =>
            {
                Close();
                Process.Start(url);
            };
        }

        private void ConfirmationDialog_Activated(object sender, EventArgs e)
        {
            Topmost = true;
        }

        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
