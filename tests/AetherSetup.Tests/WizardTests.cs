using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace AetherSetup.Tests
{
    /// <summary>
    /// Under Mono two WinForms UI threads at once crash the test host, so every wizard test is in
    /// this one collection and runs its form on a thread of its own.
    /// </summary>
    [CollectionDefinition("Wizard", DisableParallelization = true)]
    public class WizardCollection { }

    [Collection("Wizard")]
    public class WizardTests
    {
        /// <summary>
        /// Shows the form with Application.Run on an STA thread and runs body once it is shown. The
        /// WindowsFormsSynchronizationContext makes the awaits in the form and in body resume on
        /// that thread.
        /// </summary>
        private static void RunWizard(string db, string dir, Func<WizardForm, Task> body)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var form = new WizardForm(db, dir);
                form.Shown += async (s, e) =>
                {
                    try { await body(form); }
                    catch (Exception ex) { error = ex; }
                    if (!form.IsDisposed) form.Close();
                };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)), "the wizard did not close");
            if (error != null) throw new Exception("wizard test failed", error);
        }

        private static T Find<T>(Form form, string text) where T : Control
        {
            return form.Controls.OfType<T>().Single(c => c.Text == text);
        }

        private static bool HasLabel(Form form, string text)
        {
            return form.Controls.OfType<Label>().Any(l => l.Text == text);
        }

        [Fact]
        public void WizardShowsVerifiedRelease()
        {
            string db = TestDb.Create(new[] { "1.0.0", "1.1.0" });
            RunWizard(db, TestDb.NewFolder(), form =>
            {
                Assert.True(HasLabel(form, "Latest Verified Release: Aether Browser v1.1.0"));
                Assert.True(Find<Button>(form, "Install Latest").Enabled);
                return Task.CompletedTask;
            });

            RunWizard(Path.Combine(db, "missing"), TestDb.NewFolder(), form =>
            {
                Assert.True(HasLabel(form, "Release Database Verification Failed"));
                Assert.False(Find<Button>(form, "Install Latest").Enabled);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void WizardInstallsAndFinishes()
        {
            string db = TestDb.Create(new[] { "1.1.0" });
            string dir = Path.Combine(TestDb.NewFolder(), "Aether");
            // A destination that cannot be created throws in the engine. The wizard shows the
            // error and can close or install again.
            string blocked = Path.Combine(TestDb.NewFolder(), "file");
            File.WriteAllText(blocked, "");
            bool closed = false;
            RunWizard(db, Path.Combine(blocked, "Aether"), async form =>
            {
                form.FormClosed += (s, e) => closed = true;
                Find<CheckBox>(form, "Launch Aether Browser when setup finishes").Checked = false;
                var install = Find<Button>(form, "Install Latest");
                install.PerformClick();
                var failing = Stopwatch.StartNew();
                while (!install.Enabled && failing.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(50);
                Assert.True(Find<Button>(form, "Cancel").Enabled);
                Assert.StartsWith("Error: ", form.Controls.OfType<Label>().Last().Text);

                Find<TextBox>(form, Path.Combine(blocked, "Aether")).Text = dir;
                install.PerformClick();
                // The header's close button must not close the form while the install runs.
                form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single().PerformClick();
                Assert.False(closed);

                var clock = Stopwatch.StartNew();
                while (install.Text != "Finish" && clock.Elapsed < TimeSpan.FromMinutes(1)) await Task.Delay(50);

                Assert.Equal("Finish", install.Text);
                Assert.True(HasLabel(form, "Installed Aether Browser v1.1.0 (2 SHA-256 verified files)."));
                Assert.Equal("aether 1.1.0", File.ReadAllText(Path.Combine(dir, "aether.exe")));
                install.PerformClick();
                Assert.True(closed);
            });
        }
    }
}
