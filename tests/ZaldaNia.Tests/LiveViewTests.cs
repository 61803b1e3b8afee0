/*
 * Tests a gateway view form by writing pump and tank JSON files into a View folder under the
 * application's startup path, then reading the form's private fields and calling its timer handler
 * through reflection. The first test stops the display timer and runs ticks by hand, so the
 * results do not depend on timing. The second test lets the timers run in real time and waits with
 * sleeps.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZaldaNia;

public class LiveViewTests
{
    /// <summary>
    /// Returns a private instance field by name. If the name is wrong, GetField returns null and
    /// the call throws.
    /// </summary>
    static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    /// <summary>
    /// Calls the private timer handler with a null sender and null arguments, so one tick runs
    /// synchronously on the test thread.
    /// </summary>
    static void Tick(object form) =>
        form.GetType().GetMethod("DisplayViewScanInterval", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, null });

    static string Text(Control uc, string box) => uc.Controls[box].Text;

    [Fact]
    public void ShowsTheGatewaysLiveFilesAndMarksThemOldWhenTheyStopChanging()
    {
        string strDir = Path.Combine(Application.StartupPath, "TankPumpInventory", "View");
        Directory.CreateDirectory(strDir);
        File.WriteAllText(Path.Combine(strDir, "Pumplive.dat"),
            "[{\"PumpId\":\"1\",\"PumpName\":\"P1\",\"PumpStatus\":\"3\",\"SalePrice\":\"21000\",\"Volume\":\"1.5\",\"Amount\":\"31500\",\"ComStatus\":\"1\"},{\"PumpId\":\"2\",\"PumpName\":\"P2\",\"PumpStatus\":\"0\"}]");
        File.WriteAllText(Path.Combine(strDir, "Tanklive.dat"),
            "[{\"TankId\":\"1\",\"TankName\":\"T1\",\"TotalLevel\":\"1200\",\"Temp1\":\"25.5\",\"TankVolumev15\":\"7950\",\"ComStatus\":\"2\"}]");

        using (var form = new GaldevioGatewayFormView())
        {
            var dispTimer = (System.Timers.Timer)Field(form, "DisplayViewScanTmr");
            // Stops the timer so background ticks cannot race the manual ticks below.
            dispTimer.Stop();
            Tick(form);

            var pumps = (PumpUc[])Field(form, "pumpUcs");
            var tanks = (TankUc[])Field(form, "tankUcs");
            // Only indices 1 and 2 are checked, matching the PumpId values 1 and 2.
            Assert.Equal(3, pumps.Length);
            Assert.Equal("P1", Text(pumps[1], "txtPumpName"));
            Assert.Equal("31500", Text(pumps[1], "txtAmount"));
            // PumpStatus 3 should give yellow, and PumpStatus 0 should give white.
            Assert.Equal(System.Drawing.Color.Yellow, pumps[1].Controls["txtPumpStatus"].BackColor);
            Assert.Equal(System.Drawing.Color.White, pumps[2].Controls["txtPumpStatus"].BackColor);
            Assert.Equal("T1", Text(tanks[1], "txtTankName"));
            Assert.Equal("25.5", Text(tanks[1], "txtTemp1"));
            Assert.Equal("7950", Text(tanks[1], "txtTCv15"));

            var txtStatus = (TextBox)Field(form, "txtStatus");
            Assert.Equal("New|New", txtStatus.Text);
            // After eleven more ticks with unchanged files, both markers are expected to read Old.
            for (int i = 0; i < 11; i++) Tick(form);
            Assert.Equal("Old|Old", txtStatus.Text);
        }
    }

    [Fact]
    public void MalformedPumpFileShowsOneDialogAtATimeAndClosingStopsTheTicks()
    {
        string strDir = Path.Combine(Application.StartupPath, "TankPumpInventory", "View");
        Directory.CreateDirectory(strDir);
        // The valid empty list is written before construction, and the truncated JSON is written
        // after it.
        File.WriteAllText(Path.Combine(strDir, "Pumplive.dat"), "[]");
        var form = new GaldevioGatewayFormView();
        File.WriteAllText(Path.Combine(strDir, "Pumplive.dat"), "[{\"PumpId\":");
        Thread.Sleep(3500);
        var dialogs = Application.OpenForms.Cast<Form>().ToList();
        // Several ticks hit the bad file during the 3.5 second wait, yet only one open form is
        // expected.
        Assert.Single(dialogs);

        form.Dispose();
        // Invoke runs Close on the thread that created each dialog.
        foreach (var dialog in dialogs) dialog.Invoke((Action)dialog.Close);
        // The counter is sampled after Dispose, and an unchanged value 2.5 seconds later means no
        // tick ran.
        int intTicks = (int)Field(form, "indexCheckFilePumpLive");
        Thread.Sleep(2500);
        Assert.Equal(intTicks, (int)Field(form, "indexCheckFilePumpLive"));
    }
}
