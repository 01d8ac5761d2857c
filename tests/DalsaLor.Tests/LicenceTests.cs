using AppKit;
using CalroRo.Helpers;
using Xunit;

namespace DalsaLor.Tests
{
    // The licence, behind the licence window: RegisterView from Main.storyboard, driven with the stand-in's commands.
    // It is not closed here: closing it unlicensed ends the process, as RegisterView.ViewWillDisappear says; the test
    // only forgets its window afterwards, so that later tests' windows do not sit behind it.
    public class LicenceTests : TestApp
    {
        [Fact]
        public void TheLicenceServerRefusesAKeyAndNothingIsStored()
        {
            var register = (RegisterView)NSStoryboard.MainStoryboard.InstantiateControllerWithIdentifier("RegisterView");
            var window = NSApplication.ShowViewController(register, true);
            try
            {
                Assert.Equal("", StandInCommands.Execute("type txtRegisterCode ABC-123"));
                // Both commands print nothing. The refusal shows only in the message field, in
                // red.
                Assert.Equal("", StandInCommands.Execute("click btnRegister"));

                Assert.Contains("txtMessage = \"Subscription failure! Please try again....\" colour #FF0000FF", StandInCommands.Execute("dump"));
                Assert.Empty(DatabaseHelper.Registration_Get().Tables[0].Rows);
                // Neither the database table nor the stored register code may hold the refused
                // key.
                Assert.Equal("", RegistryHelper.GetRegisterCode());
            }
            finally
            {
                // The window is only forgotten here, not closed; see the class comment.
                NSApplication.ModalStack.Remove(window);
                NSApplication.OpenWindows.Remove(window);
            }
        }
    }
}
