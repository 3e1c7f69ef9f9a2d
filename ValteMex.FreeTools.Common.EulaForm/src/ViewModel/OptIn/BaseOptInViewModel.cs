/*
 * Shared state and flow for both opt-in view models. The email text bound to the view is held in
 * one model object, checked by the email rule and sent to the remote service. It is then saved
 * locally and the user is marked as opted in. Each instance builds its own collaborators:
 * registry-backed storage, the remote service and the flag manager. Subclasses implement Continue,
 * which ContinueCommand invokes with the window passed as its parameter.
 */
using log4net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using ValteMex.FreeTools.Common.EulaForm.Model;
using ValteMex.FreeTools.Common.EulaForm.OptIn;
using ValteMex.FreeTools.Common.EulaForm.OptIn.SalesForce;
using ValteMex.FreeTools.Common.EulaForm.ValidationRules;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;

namespace ValteMex.FreeTools.Common.EulaForm.ViewModel.OptIn
{
    internal abstract class BaseOptInViewModel : BaseViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Storage and manager each get their own OptInRegistry instance, but both write the same
        /// fixed registry subkey.
        /// </summary>
        protected readonly IOptInLocalStorage<Model.OptIn> optInLocalStorage =
            new OptInLocalStorage<Model.OptIn>(new OptInRegistry());

        protected readonly IOptInService optInService = new SalesForceService(
            new SalesForceConfigurationProvider(),
            new OptInToUserInformationConverter(),
            new OptInResultFactory());

        protected readonly IOptInManager optInManager = new OptInManager(new OptInRegistry());
        /// <summary>
        /// The single model that EmailAddress reads and writes; subclasses pass it to SaveResults.
        /// </summary>
        protected readonly Model.OptIn optIn = new Model.OptIn();
        protected readonly ValidationRule emailAddressRule = new EmailAddressRule();
        protected bool isSavingInProgress = false;
        /// <summary>
        /// Starts true because the model's address starts unset.
        /// </summary>
        protected bool isPlaceholder = true;

        public BaseOptInViewModel()
        {
            ContinueCommand = new RelayCommand<Window>(Continue);
        }

        public string EmailAddress
        {
            get => optIn.EmailAddress;
            set
            {
                optIn.EmailAddress = value;
                // Only an exact empty string shows the placeholder; a null value counts as
                // non-empty and sets IsPlaceholder to false.
                if (value != "")
                    IsPlaceholder = false;
                else IsPlaceholder = true;
                OnPropertyChanged(nameof(EmailAddress));
            }
        }
        public bool IsPlaceholder
        {
            get => isPlaceholder;
            set
            {
                isPlaceholder = value;
                OnPropertyChanged(nameof(IsPlaceholder));
            }
        }
        public bool IsSavingInProgress
        {
            get => isSavingInProgress;
            set
            {
                isSavingInProgress = value;
                OnPropertyChanged(nameof(IsSavingInProgress));
            }
        }

        public ICommand ContinueCommand { get; }

        public abstract void Continue(Window window);

        public bool Validate()
        {
            // Failing text puts the rule's single message in EmailAddress's error list, and
            // passing text replaces it with an empty list. Either way, earlier errors do not
            // linger.
            var validationResult = emailAddressRule.Validate(EmailAddress, CultureInfo.CurrentCulture);
            if (!validationResult.IsValid)
            {
                SetPropertyErrors(nameof(EmailAddress), new List<string>(){ (string)validationResult.ErrorContent});
            }
            else
            {
                SetPropertyErrors(nameof(EmailAddress), new List<string>());
            }

            return validationResult.IsValid;
        }

        protected void ClearEmailAddress()
        {
            EmailAddress = "";
            // HasErrors is cleared directly because clearing the text does not run validation
            // again.
            HasErrors = false;
        }

        protected async Task<bool> SaveResults(Model.OptIn optIn)
        {
            var sent = await optInService.SendAsync(optIn);

            if (!sent.Success)
            {
                // This runs on the thread that awaited, so in a WPF command it shows over the UI.
                MessageBox.Show("We cannot save your email address due to: " + sent.ErrorMessage, "Alert",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                log.Error("Cannot save OptIn information due to: " + sent.ErrorMessage);
            }

            // The local save and the opted-in flag happen even when the send fails, so
            // ShouldShowOptInDialog becomes false either way. The return value reflects only
            // remote success.
            optInLocalStorage.Save(optIn);
            optInManager.HasUserOptedIn = true;
            return sent.Success;
        }
    }
}
