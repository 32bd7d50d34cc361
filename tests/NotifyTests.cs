/*
 * Shows a Notify popup with its default form, then checks on the popup's thread which buttons it
 * shows and which button number it reports when one is pressed.
 */
using Selnevio.Controls.PlatformNotify;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // Forms are made on several threads, which libgdiplus does not take at the same time.
    [Collection("Forms")]
    public class NotifyTests
    {
        [Fact]
        public void DefaultPopupShowsItsButtonsAndReportsTheOnePressed()
        {
            var notify = new Notify(SystemIcons.Information) { Title = "title", Message = "message" };
            notify.UseDefaultForm();
            notify.DefaultForm.Button1Text = "update";
            notify.DefaultForm.Button2Text = "later";
            int hidden = 0;
            notify.DefaultNotifyFormHidden += (s, e) => hidden = e.ButtonClicked;
            notify.Show();
            // The popup is looked up by type name among the open forms, because the test holds
            // only the Notify object.
            var popup = Application.OpenForms.Cast<Form>().Single(o => o.GetType().Name == "FrmNotify");
            Func<string[]> visibleButtons = () => popup.Controls.OfType<Button>().Where(o => o.Visible).Select(o => o.Text).ToArray();
            // Invoke reads the controls on the popup's own thread, and the loop waits up to 50 ×
            // 100 ms = 5 seconds for both buttons to become visible.
            for (int i = 0; i < 50 && ((string[])popup.Invoke(visibleButtons)).Length < 2; i++) Thread.Sleep(100);
            Assert.Equal(new[] { "later", "update" }, ((string[])popup.Invoke(visibleButtons)).OrderBy(o => o));
            Assert.True(notify.DefaultForm.IsShowing);

            // Invoke is synchronous, so the click and the hidden handler have both run before the
            // next assertion. Pressing the button that carries Button1Text reports 1 and hides the
            // form.
            popup.Invoke(new Action(() => popup.Controls.OfType<Button>().Single(o => o.Text == "update").PerformClick()));
            Assert.Equal(1, hidden);
            Assert.False(notify.DefaultForm.IsShowing);
            notify.Dispose();
        }
    }
}
