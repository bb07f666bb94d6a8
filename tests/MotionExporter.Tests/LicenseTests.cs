/*
 * Checks activation and deactivation through LicenseManager against the server address the test
 * assembly sets, which refuses the key used here, and drives ActivationWindow on a UI thread of
 * its own to check its empty-key message, its button being disabled during the request and the
 * refusal shown afterwards.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MotionExporter.Components;
using MotionExporter.Core;
using Xunit;

namespace MotionExporter.Tests
{
    public class LicenseTests
    {
        [Fact]
        public async Task Activation_needs_a_key_and_the_server_refuses_it()
        {
            // A whitespace-only key is refused before any request is sent.
            Assert.Equal((false, "Key cannot be empty!"), await LicenseManager.ActivateOnlineAsync(" "));
            Assert.Equal((false, "Invalid Key or Key is already bound to another PC."), await LicenseManager.ActivateOnlineAsync("ABCD-1234"));
            // A refused key leaves the plugin unactivated.
            Assert.False(LicenseManager.IsActivated);
        }

        [Fact]
        public async Task Deactivation_without_a_saved_key_is_refused()
        {
            Assert.Equal((false, "No active license found on this PC."), await LicenseManager.DeactivateOnlineAsync());
        }

        [Fact]
        public void Activation_window_asks_for_a_key_and_shows_the_refusal() => Setup.OnUiThread(() =>
        {
            using (var window = new ActivationWindow())
            {
                window.Show();
                var key = window.Controls.OfType<TextBox>().Single();
                var activate = window.Controls.OfType<Button>().Single();
                var labels = window.Controls.OfType<Label>().ToList();
                // The last label is where the window shows its messages.
                var message = labels.Last();
                // The machine ID is HWID- followed by sixteen uppercase hex digits.
                Assert.Matches("^HWID-[0-9A-F]{16}$", LicenseManager.GetHWID());
                Assert.Contains(labels, l => l.Text == "Your Machine ID: " + LicenseManager.GetHWID());

                activate.PerformClick();
                Assert.Equal("Please enter a key!", message.Text);

                bool disabled = false;
                // Records whether the button was disabled at any point while the request ran.
                activate.EnabledChanged += (s, e) => disabled |= !activate.Enabled;
                key.Text = "ABCD-1234";
                activate.PerformClick();
                // Runs posted continuations until the button is enabled again, for at most 20
                // seconds.
                Setup.PumpUntil(() => activate.Enabled);
                Assert.True(disabled);
                Assert.Equal("Invalid Key or Key is already bound to another PC.", message.Text);
                Assert.True(activate.Enabled);
            }
        });
    }
}
