/*
 * Exercises the opt-in record through OptInManager and OptInLocalStorage over OptInRegistry. Most
 * reads use new instances, so each value checked must come back through the registry. xUnit
 * creates the class once per test, so the constructor's snapshot and Dispose's restore bracket
 * each test.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using ValteMex.FreeTools.Common.EulaForm.OptIn;
using Xunit;
using UserOptIn = ValteMex.FreeTools.Common.EulaForm.Model.OptIn;

namespace TraceNG.Tests.EulaForm
{
    /// <summary>
    /// The opt-in records live at one fixed key under the program's own key. Each test here starts
    /// with that key absent and afterwards puts back exactly what was there; the program's "eula"
    /// value is never read or written.
    /// </summary>
    public class OptInRecordTests : IDisposable
    {
        private const string ProgramKey = @"Software\ValteMex\FreeTools\TraceNG";
        private const string OptInKey = ProgramKey + @"\OptIn";
        /// <summary>
        /// Lets Dispose tell whether the tests could have created the program key.
        /// </summary>
        private readonly bool programKeyExisted;
        /// <summary>
        /// Null when the OptIn key was absent; otherwise each value name paired with its value.
        /// </summary>
        private readonly (string Name, object Value)[] savedOptInValues;

        public OptInRecordTests()
        {
            using (var programKey = Registry.CurrentUser.OpenSubKey(ProgramKey))
                programKeyExisted = programKey != null;
            using (var optInKey = Registry.CurrentUser.OpenSubKey(OptInKey))
                savedOptInValues = optInKey?.GetValueNames().Select(n => (n, optInKey.GetValue(n))).ToArray();
            Registry.CurrentUser.DeleteSubKeyTree(OptInKey, false);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(OptInKey, false);
            if (savedOptInValues != null)
            {
                using (var optInKey = Registry.CurrentUser.CreateSubKey(OptInKey))
                {
                    foreach (var (name, value) in savedOptInValues)
                        optInKey.SetValue(name, value);
                    optInKey.Flush();
                }
            }
            else if (!programKeyExisted)
            {
                // The program key is deleted only if it was absent before and is now wholly empty,
                // so nothing else stored there is lost.
                bool empty;
                using (var programKey = Registry.CurrentUser.OpenSubKey(ProgramKey))
                    empty = programKey != null && programKey.ValueCount == 0 && programKey.SubKeyCount == 0;
                if (empty)
                    Registry.CurrentUser.DeleteSubKey(ProgramKey);
            }
        }

        [Fact]
        public void OptInChoiceAndAddressAreKeptInTheRegistryForTheNextStart()
        {
            // With no record yet, the dialog is due and the stored address reads back as an empty
            // string.
            Assert.True(new OptInManager(new OptInRegistry()).ShouldShowOptInDialog);
            Assert.Equal("", new OptInLocalStorage<UserOptIn>(new OptInRegistry()).Read().EmailAddress);

            new OptInLocalStorage<UserOptIn>(new OptInRegistry())
                .Save(new UserOptIn { EmailAddress = "user@example.com" });
            new OptInManager(new OptInRegistry()).HasUserOptedIn = true;

            // A fresh manager acts as the next program start, so it can read the choice only from
            // the registry.
            var nextStart = new OptInManager(new OptInRegistry());
            Assert.True(nextStart.HasUserOptedIn);
            Assert.False(nextStart.ShouldShowOptInDialog);
            Assert.Equal("user@example.com", new OptInLocalStorage<UserOptIn>(new OptInRegistry()).Read().EmailAddress);
        }

        [Fact]
        public void SkippingTheOptInAlsoStopsTheDialog()
        {
            // Skipping alone leaves the opt-in unset, yet a separately built manager no longer
            // shows the dialog.
            var manager = new OptInManager(new OptInRegistry());
            manager.HasUserSkippedOptIn = true;

            Assert.False(manager.HasUserOptedIn);
            Assert.False(new OptInManager(new OptInRegistry()).ShouldShowOptInDialog);
        }
    }
}
