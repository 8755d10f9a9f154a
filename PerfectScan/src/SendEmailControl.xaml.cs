/*
 * A form for an email's recipient, subject, sender and message, which can be filled from defaults,
 * loaded from and saved to a settings dictionary, or given a recipient picked from contacts. A
 * contact pick is held in _recipientOverride until SetOverrideSettings copies it into the
 * recipient box once and clears it. The focus handlers hide the message box's explanation text
 * while the user types and show it again when the box is left empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Tasks;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace PerfectScan
{
    public partial class SendEmailControl : UserControl
    {
        private const string _defaultRecipientAddress = "";
        private const string _defaultSenderEmail = "mail@sender.example";
        private const string _defaultSubject = "Perfect Scan document delivery";
        private const string _defaultMessage = "";

        /// <summary>
        /// LoadFromSettings and SaveToSettings both use these dictionary keys, so changing one
        /// loses access to values saved under the old key.
        /// </summary>
        private const string _recipientKey = "recepientInputBox";
        private const string _subjectKey = "subjectInputBox";
        private const string _senderKey = "fromAddress";
        private const string _messageKey = "messageInputBox";

        /// <summary>
        /// An address picked from contacts and not yet applied; null means nothing is pending.
        /// </summary>
        private string _recipientOverride;

        public SendEmailControl()
        {
            this.InitializeComponent();
            _recipientOverride = null;
        }

        public void SetDefaults()
        {
            recepientInputBox.Text = _defaultRecipientAddress;
            subjectInputBox.Text = _defaultSubject;
            fromInputBox.Text = _defaultSenderEmail;
            messageInputBox.Text = _defaultMessage;
        }

        /// <summary>
        /// Each box is set only when its key exists and holds a string, so a missing or wrongly
        /// typed entry leaves the current text, such as the defaults, in place.
        /// </summary>
        public void LoadFromSettings(IDictionary<string, Object> storage)
        {
            Object val;
            if (storage.TryGetValue(_recipientKey, out val) && val is string)
            {
                recepientInputBox.Text = val as string;
            }
            if (storage.TryGetValue(_subjectKey, out val) && val is string)
            {
                subjectInputBox.Text = val as string;
            }
            if (storage.TryGetValue(_senderKey, out val) && val is string)
            {
                fromInputBox.Text = val as string;
            }
            if (storage.TryGetValue(_messageKey, out val) && val is string)
            {
                messageInputBox.Text = val as string;
            }
        }

        public void SaveToSettings(IDictionary<string, Object> storage)
        {
            // All four boxes are written every time, so whatever text they hold replaces earlier
            // saved values.
            storage[_recipientKey] = recepientInputBox.Text;
            storage[_subjectKey] = subjectInputBox.Text;
            storage[_senderKey] = fromInputBox.Text;
            storage[_messageKey] = messageInputBox.Text;
        }

        public void SetOverrideSettings()
        {
            // When called after LoadFromSettings, this lets the chosen contact replace the saved
            // recipient. A second call does nothing because the value has been cleared.
            if (_recipientOverride != null)
            {
                recepientInputBox.Text = _recipientOverride;
                _recipientOverride = null;
            }
        }

        private void OnMessageInputBoxGotFocus(object sender, RoutedEventArgs e)
        {
            messageInputBoxExplanation.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void OnMessageInputBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (messageInputBox.Text.Length == 0)
            {
                messageInputBoxExplanation.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void SelectRecipientFromContacts(object sender, RoutedEventArgs e)
        {
            // replaced address if user selected contact
            EmailAddressChooserTask emailAddressChooserTask = new EmailAddressChooserTask();
            emailAddressChooserTask.Completed += new EventHandler<EmailResult>(recipientChooserTask_Completed);

            // Launch the task
            emailAddressChooserTask.Show();
        }

        void recipientChooserTask_Completed(object sender, EmailResult e)
        {
            // A cancelled or failed pick leaves any pending override unchanged.
            if (e.TaskResult == TaskResult.OK)
            {
                _recipientOverride = e.Email;
            }
        }
    }
}
