using log4net;
using System.Windows;
using System.Reflection;

namespace ValteMex.FreeTools.Common.EulaForm.ViewModel.OptIn
{
    /// <summary>
    /// Opt-in where the user may decline. The email field starts disabled and cleared. Continue
    /// either validates and submits the typed address or records a skip, and then closes the
    /// window. Both paths set a manager flag before closing, which keeps the dialog's Closing
    /// handler from exiting the app.
    /// </summary>
    internal class OptionalOptInViewModel : BaseOptInViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected bool enableEmailAddress = true;
        /// <summary>
        /// Starts true to match the disabled state that the constructor sets.
        /// </summary>
        private bool isEmailReadOnly = true;

        public bool EnableEmailAddress
        {
            get => enableEmailAddress;
            set
            {
                enableEmailAddress = value;
                // Disabling clears the text and errors and locks the field, so a later Continue
                // records a skip rather than sending stale input.
                if (enableEmailAddress == false)
                {
                    ClearEmailAddress();
                    IsEmailReadOnly = true;
                } else IsEmailReadOnly = false;
                OnPropertyChanged(nameof(EnableEmailAddress));
                // DisableEmailAddress is derived, so it needs its own change notification.
                OnPropertyChanged(nameof(DisableEmailAddress));
            }
        }

        public bool IsEmailReadOnly 
        {
            get => isEmailReadOnly;
            set
            {
                isEmailReadOnly = value;
                OnPropertyChanged(nameof(IsEmailReadOnly));
            }
        }

        public bool DisableEmailAddress
        {
            get => !EnableEmailAddress;
        }

        public OptionalOptInViewModel()
        {
            // Going through the setter clears the address, which sets IsPlaceholder to true, and
            // raises all the related notifications.
            EnableEmailAddress = false;
        }

        public override async void Continue(Window window)
        {
            if (EnableEmailAddress)
            {
                bool isValid = Validate();
                HasErrors = !isValid;
                OnPropertyChanged(nameof(EmailAddress));
                if (isValid)
                {
                    IsSavingInProgress = true;
                    // The window closes after the send whether or not it succeeded, because
                    // SaveResults has already set the opted-in flag.
                    await SaveResults(optIn);
                    window.Close();
                }
            }
            else
            {
                log.Info("User has skipped enabling typing in email address.");
                // The skip flag makes ShouldShowOptInDialog false, so closing the window does not
                // exit the application.
                optInManager.HasUserSkippedOptIn = true;
                window.Close();
            }
        }
    }
}
