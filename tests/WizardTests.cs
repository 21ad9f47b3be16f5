/*
 * Walks the wizard with its real buttons on a shown form: Next moves from step 0 to 1, then to 2,
 * where it reads Install, the relative folder has been resolved against the current folder into
 * root, and the info label repeats it; Back returns to step 1 and Cancel disposes the form.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class WizardTests {
    [Fact]
    public void ButtonsWalkThePagesAndReadyShowsTheChosenFolder() {
        using (var form = Setup.Create()) {
            form.Show();
            Button next = (Button)Setup.Get(form, "next"), back = (Button)Setup.Get(form, "back"), cancel = (Button)Setup.Get(form, "cancel");
            next.PerformClick(); Assert.Equal(1, Setup.Get(form, "step"));
            ((TextBox)Setup.Get(form, "destination")).Text = "chosen/NIRMAN/v1.0";
            next.PerformClick(); Assert.Equal(2, Setup.Get(form, "step")); Assert.Equal("Install", next.Text);
            Assert.Equal(Path.GetFullPath("chosen/NIRMAN/v1.0"), Setup.Get(form, "root")); Assert.Contains("chosen/NIRMAN/v1.0", ((Label)Setup.Get(form, "info")).Text);
            back.PerformClick(); Assert.Equal(1, Setup.Get(form, "step"));
            cancel.PerformClick(); Assert.True(form.IsDisposed);
        }
    }
}
