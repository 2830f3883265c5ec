/*
 * Opens the real windows against a TestBench and inspects their private controls through
 * reflection. Pump runs the message loop until a condition holds or 20 seconds pass, so
 * asynchronous work such as probe scans and sign-in can finish before the asserts run. The tests
 * cover the probe grid and settings saved across reopening, the Start button being gated on
 * sign-in, and the driver assistant listing driver states and running its install action.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OrderPaySys.Sdk;
using St32SwdFlasher.Engine;
using Xunit;

namespace St32SwdFlasher.Tests
{
    /// <summary>The windows, built as Program.Main builds them (run under Xvfb).</summary>
    public class WindowTests
    {
        /// <summary>
        /// Bench lines use pipe-separated fields; the second one has an empty driver field and
        /// status Error, which the assistant lists as "Driver missing".
        /// </summary>
        private const string StLink = @"USB\VID_0483&PID_374B\0670FF505150 | STM32 STLink | WinUSB | OK | 0 | 0x08000000 | 0x10000";
        private const string NoDriver = @"USB\VID_0483&PID_3748\5A1B2C3D | STM32 STLink |  | Error | 28 | 0x08000000 | 0x10000";

        [Fact]
        public void TheWindowListsTheBenchProbesAndRestoresItsSettings()
        {
            UiTexts.SetLanguage(UiLanguage.EnUs);
            using (var bench = new TestBench(StLink, NoDriver))
            {
                using (var form = Open())
                {
                    var grid = Field<DataGridView>(form, "dgvProbes");
                    Assert.Equal(new[] { "STM32 STLink (0670FF505150)", "STM32 STLink (5A1B2C3D)" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["colProbe"].Value));
                    Assert.Equal(new[] { "Idle", "Idle" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["colStatus"].Value));

                    Field<ComboBox>(form, "cmbReset").SelectedIndex = 1;
                    Field<ComboBox>(form, "cmbSpeed").SelectedItem = "4000 kHz";
                    Field<CheckBox>(form, "chkVerify").Checked = false;
                    form.Close();
                }
                // Closing the form saves settings.ini under XDG_DATA_HOME/St32MultiSwdFlasher.
                Assert.Contains("ResetMode=1", File.ReadAllLines(Path.Combine(bench.Directory, "data", "St32MultiSwdFlasher", "settings.ini")));

                using (var form = Open())
                {
                    Assert.Equal(1, Field<ComboBox>(form, "cmbReset").SelectedIndex);
                    Assert.Equal("4000 kHz", Field<ComboBox>(form, "cmbSpeed").SelectedItem);
                    Assert.False(Field<CheckBox>(form, "chkVerify").Checked);
                    form.Close();
                }
            }
        }

        [Fact]
        public void StartStaysDisabledUntilAUserIsSignedIn()
        {
            using (var bench = new TestBench(StLink))
            using (var form = Open())
            {
                try
                {
                    Button start = Field<Button>(form, "btnStart");
                    // Waits for the cancelled-login message so the asserts see the state that
                    // follows it.
                    Pump(() => Field<TextBox>(form, "tbLog").Text.Contains(SwdTexts.T("MsgLoginCancelled")));
                    Assert.False(start.Enabled);
                    Assert.Equal(SwdTexts.T("AccountLogin"), Field<Button>(form, "btnAccount").Text);

                    OrderPayClient.SignInForTesting("tester");
                    Pump(() => start.Enabled);

                    Assert.True(start.Enabled);
                    Assert.Equal(SwdTexts.T("AccountCenter"), Field<Button>(form, "btnAccount").Text);
                    // Tabs on both sides make the match hit a whole probe_scan field in the event
                    // log.
                    Assert.Contains("\tprobe_scan\t", File.ReadAllText(OrderPayClient.EventLogPath));
                }
                finally
                {
                    // Signs out in finally so later tests start without a signed-in user.
                    OrderPayClient.SignInForTesting(null);
                    form.Close();
                }
            }
        }

        [Fact]
        public void TheDriverAssistantShowsEachDriverStateAndRunsTheDriverTool()
        {
            UiTexts.SetLanguage(UiLanguage.EnUs);
            using (var bench = new TestBench(StLink, NoDriver))
            using (var dialog = new DriverAssistantForm(ProbeEnumerator.Enumerate()))
            {
                dialog.Show();
                var list = AllControls(dialog).OfType<ListBox>().Single();
                Assert.Equal(new[] { "ST-Link   STM32 STLink (0670FF505150)   —   Ready", "ST-Link   STM32 STLink (5A1B2C3D)   —   Driver missing" }, list.Items.Cast<string>());

                AllControls(dialog).OfType<Button>().Single(b => b.Text == SwdTexts.T("InstallDriver")).PerformClick();
                // Polls a fresh enumeration until every probe reads Ready after the install click.
                Pump(() => ProbeEnumerator.Enumerate().All(p => p.DriverState == ProbeDriverState.Ready));

                Assert.All(ProbeEnumerator.Enumerate(), p => Assert.Equal(ProbeDriverState.Ready, p.DriverState));
                dialog.Close();
            }
        }

        private static SwdFlashForm Open()
        {
            var form = new SwdFlashForm();
            form.Show();
            // Waits until the engine label has changed from "OpenOCD" before the tests read the
            // form.
            Pump(() => !string.Equals(Field<Label>(form, "lblEngineStatus").Text, "OpenOCD", StringComparison.Ordinal));
            return form;
        }

        private static T Field<T>(object form, string name)
        {
            // Reads a private instance field by name; a missing name throws NullReferenceException
            // and a wrong T throws InvalidCastException.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control root)
        {
            // Depth-first pre-order: each control comes before its own children.
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control grandChild in AllControls(child))
                {
                    yield return grandChild;
                }
            }
        }

        private static void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A timeout does not fail here; the assertions that follow report it.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // One more pass handles messages posted while the condition became true.
            Application.DoEvents();
        }
    }
}
