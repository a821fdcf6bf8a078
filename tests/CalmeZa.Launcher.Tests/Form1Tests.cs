/*
 * Checks that Form1 loads a four-line settings.jm into its controls, into Form1.DatabaseName and,
 * through the beta checkbox's handler, into UpdateService.IsBeta. It also checks that without the
 * file the form shows the designer defaults.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CalmeZa.Launcher.Tests
{
    public class Form1Tests : LauncherTest
    {
        [Fact]
        public void ShowsSavedSettingsOrDefaults()
        {
            File.WriteAllLines("settings.jm", new[] { "5057", "Test", "Baza1", "True" });
            using (var form = new Form1())
            {
                Assert.Equal(5057, ((NumericUpDown)form.Controls["nudPort"]).Value);
                Assert.Equal("Test", form.Controls["tbAppType"].Text);
                Assert.Equal("Baza1", form.Controls["tbDatabaseName"].Text);
                Assert.True(((CheckBox)form.Controls["cbBeta"]).Checked);
                Assert.Equal("Baza1", Form1.DatabaseName);
                Assert.True(Services.UpdateService.IsBeta);
            }

            // Deleting the relative file from the test's own working folder makes the second form
            // fall back to port 5000 and empty text.
            File.Delete("settings.jm");
            using (var form = new Form1())
            {
                Assert.Equal(5000, ((NumericUpDown)form.Controls["nudPort"]).Value);
                Assert.Equal("", form.Controls["tbDatabaseName"].Text);
                Assert.False(((CheckBox)form.Controls["cbBeta"]).Checked);
                Assert.Equal("", Form1.DatabaseName);
            }
        }
    }
}
