using System.Reflection;
using System.Windows;
using log4net;

namespace ValteMex.FreeTools.Common.EulaForm.ViewModel.OptIn
{
    /// <summary>
    /// Opt-in with no skip. Continue closes the window only after a valid address has been
    /// submitted; invalid input leaves it open and shows errors.
    /// </summary>
    internal class RequiredOptInViewModel : BaseOptInViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected bool enableEmailAddress;

        public override async void Continue(Window window)
        {
            bool isValid = Validate();
            HasErrors = !isValid;
            OnPropertyChanged(nameof(EmailAddress));
            // Invalid input keeps the window open; closing it by other means then exits the app
            // through the dialog's Closing handler.
            if (isValid)
            {
                IsSavingInProgress = true;
                // SaveResults sets the opted-in flag before the window closes, so the Closing
                // check does not exit the process.
                await SaveResults(optIn);
                IsSavingInProgress = false;
                window.Close();
            }
        }
    }
}
