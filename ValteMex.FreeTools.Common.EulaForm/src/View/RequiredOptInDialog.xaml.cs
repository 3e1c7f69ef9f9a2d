// ReSharper disable once CheckNamespace

using System;
using System.ComponentModel;
using ValteMex.FreeTools.Common.EulaForm.OptIn;

namespace ValteMex.FreeTools.Common.EulaForm.View
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for RequiredOptInDialog.xaml
    /// </summary>
    public partial class RequiredOptInDialog : Window
    {
        /// <summary>
        /// Read when the window closes, to decide whether the whole application should exit.
        /// </summary>
        private readonly IOptInManager optInManager;

        public RequiredOptInDialog(IOptInManager optInManager)
        {
            InitializeComponent();
            this.optInManager = optInManager;
            // Closing fires on every close path, including window.Close() called from the view
            // model after a save.
            Closing += OnClosing;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // SaveResults sets the opted-in flag before the view model closes the window, so only
            // a close without a completed save exits the process with code 0.
            if (optInManager.ShouldShowOptInDialog)
            {
                Environment.Exit(0);
            }
        }
    }
}
