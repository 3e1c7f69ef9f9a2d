/*
 * Checks that recording licence acceptance turns a tool's stored acceptance from false to true,
 * then deletes that tool's registry subtree.
 */
using System;
using Microsoft.Win32;
using ValteMex.FreeTools.Common.EulaForm;
using Xunit;

namespace TraceNG.Tests.EulaForm
{
    public class EulaRecordTests
    {
        [Fact]
        public void AcceptingTheLicenceIsRecordedUnderTheToolsOwnKey()
        {
            // A tool name of the test's own, so the program's acceptance stays untouched.
            var tool = "TraceNG.Tests." + Guid.NewGuid().ToString("N");
            try
            {
                Assert.False(EulaRegistryHelper.GetEulaAccepted(tool));
                EulaRegistryHelper.SetEulaAccepted(tool);
                Assert.True(EulaRegistryHelper.GetEulaAccepted(tool));
            }
            finally
            {
                // With false, the delete does nothing when the key was never created, as when the
                // first assert fails.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\ValteMex\FreeTools\" + tool, false);
            }
        }
    }
}
