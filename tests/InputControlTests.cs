/*
 * Tests for the numeric input boxes, the value dialog and the log box. Each test drives a control
 * through its key handler or its Evaluate method and then checks the stored value, the displayed
 * text and how often the change events fired. ValueChanged counts every change, while
 * ValueChangedByUser counts only changes made through keys or by leaving the box. The dialog test
 * runs on its own thread with a timer, because ShowDialog blocks until a button closes it. The log
 * test follows one LogTextBox through appending, clearing and two saves to the same file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ScienceKit;
using Xunit;

namespace Tests
{
  public class InputControlTests
  {
    public InputControlTests()
    {
      // Fixes the formatting culture so that expected texts such as "-0.4" and "100" do not depend
      // on the machine's locale.
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Passes a KeyEventArgs for the given key, together with the handler name OnKeyDown, to
    /// Ui.Call.
    /// </summary>
    static void Key(object box, Keys key)
    {
      Ui.Call(box, "OnKeyDown", new KeyEventArgs(key));
    }

    [Fact]
    public void FloatTextBoxParsesOnEnterAndOnLeavingAndSteps()
    {
      FloatTextBox box = new FloatTextBox { Minimum = -10, Maximum = 100, Chars = 6 };
      // changed counts every ValueChanged event and byUser counts only ValueChangedByUser events;
      // the asserts check both as a pair.
      int changed = 0, byUser = 0;
      box.ValueChanged += (s, e) => changed++;
      box.ValueChangedByUser += (s, e) => byUser++;
      box.Value = 2;
      // Setting Value from code gives the pair {1, 0}: ValueChanged fires but ValueChangedByUser
      // does not.
      Assert.Equal(new[] { 1, 0 }, new[] { changed, byUser });
      // A comma is accepted as the decimal separator, so "3,5" becomes 3.5, and Enter raises both
      // events.
      box.Text = "3,5";
      Key(box, Keys.Enter);
      Assert.Equal(3.5f, box.Value);
      Assert.Equal(new[] { 2, 1 }, new[] { changed, byUser });
      box.Text = "250";
      // 250 lies above Maximum 100, so leaving the box stores the clamped value 100.
      box.Evaluate();   // leaving the box
      Assert.Equal(100, box.Value);
      box.Text = "abc";
      Key(box, Keys.Enter);
      Assert.Equal(100, box.Value);
      // Text that cannot be parsed keeps the old value, and the box shows that value again.
      Assert.Equal("100", box.Text);
      box.Value = 3.2f;
      Key(box, Keys.Up);
      // From 3.2, Up goes to the next whole step and lands on 4.
      Assert.Equal(4, box.Value);
      box.Value = 1;
      Key(box, Keys.Down);
      // Near magnitude 1 the step is 0.1 when moving toward zero: 1 goes down to 0.9 and -1 goes
      // up to -0.9.
      Assert.Equal(0.9f, box.Value, 5);
      box.Value = -1;
      Key(box, Keys.Up);
      Assert.Equal(-0.9f, box.Value, 5);
      box.Increment = 0.5f;
      Key(box, Keys.Up);
      // With an explicit Increment of 0.5, Up from -0.9 gives -0.4.
      Assert.Equal(-0.4f, box.Value, 5);
      box.Text = "7";
      Key(box, Keys.Escape);
      Assert.Equal("-0.4", box.Text);
      // Six user changes: Enter, leaving the box, and four arrow steps. The "abc" entry and Escape
      // add none.
      Assert.Equal(6, byUser);   // nothing changed by Escape
    }

    [Fact]
    public void FloatToolStripTextBoxStepsAndChecksRange()
    {
      FloatToolStripTextBox box = new FloatToolStripTextBox { Minimum = 0, Maximum = 10, Increment = 2 };
      int byUser = 0;
      box.ValueChangedByUser += (s, e) => byUser++;
      box.Text = "9";
      // Entering 9 is user change 1. Up would give 11, which is clamped to Maximum 10 (change 2),
      // and Down gives 8 (change 3).
      Key(box, Keys.Enter);
      Key(box, Keys.Up);
      Assert.Equal(10, box.Value);
      Key(box, Keys.Down);
      Assert.Equal(8, box.Value);
      Assert.Equal(3, byUser);
      box.Text = "x";
      // Text that cannot be parsed leaves both the value 8 and the user count unchanged.
      box.Evaluate();
      Assert.Equal(8, box.Value);
      Assert.Equal(3, byUser);
    }

    [Fact]
    public void IntToolStripTextBoxStepsAndChecksRange()
    {
      IntToolStripTextBox box = new IntToolStripTextBox { Minimum = 0, Maximum = 5, Increment = 2 };
      int changed = 0, byUser = 0;
      box.ValueChanged += (s, e) => changed++;
      box.ValueChangedByUser += (s, e) => byUser++;
      box.Value = 3;
      Key(box, Keys.Up);
      // 3 plus Increment 2 reaches Maximum 5 exactly.
      Assert.Equal(5, box.Value);
      box.Text = "-4";
      Key(box, Keys.Return);
      Assert.Equal(0, box.Value);
      // -4 is clamped to Minimum 0. Of the three ValueChanged events, the first came from setting
      // Value in code, so ValueChangedByUser fired only twice.
      Assert.Equal(new[] { 3, 2 }, new[] { changed, byUser });
      box.Text = "2";
      Key(box, Keys.Escape);
      // Escape throws away the typed "2" and shows the stored value again.
      Assert.Equal("0", box.Text);
    }

    [Fact]
    public void ValueDialogBoxOkKeepsEntryCancelRestores()
    {
      foreach (string button in new[] { "OK", "Cancel" })
      {
        float result = 0;
        Ui.OnThread(() =>
        {
          using (ValueDialogBox dialog = new ValueDialogBox { Title = "Power", Value = 5, Minimum = 0, Maximum = 10 })
          {
            // The timer fires every 50 ms and does nothing until the dialog is visible. Then it
            // stops, types 7.5 into the dialog's only FloatTextBox and presses the button.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
              if (!dialog.Visible) return;
              timer.Stop();
              Ui.AllControls(dialog).OfType<FloatTextBox>().Single().Text = "7.5";
              Ui.Click(dialog, button);
            };
            timer.Start();
            dialog.ShowDialog();
            result = dialog.Value;
          }
        });
        // OK keeps the typed 7.5, and Cancel restores the starting value 5.
        Assert.Equal(button == "OK" ? 7.5f : 5, result);
      }
    }

    [Fact]
    public void LogTextBoxAppendsClearsAndSaves()
    {
      LogTextBox log = new LogTextBox { IncludeDateTime = false };
      Assert.True(log.IsClear);
      log.LogAppendText("a");
      log.LogAppendText("b");
      log.LogAppendTextNewLine("c");
      // LogAppendText adds text without a line break, so "a", "b" and "c" end up on one line.
      Assert.Equal("abc" + Environment.NewLine, log.Text);
      log.IncludeDateTime = true;
      log.LogAppendTextNewLine("stamped");
      // With IncludeDateTime set, the second line starts with a timestamp containing digits,
      // followed by two spaces and the text.
      Assert.Matches(@"\d.*  stamped", log.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[1]);
      log.LogClear();
      Assert.True(log.IsClear);
      log.IncludeDateTime = false;
      log.LogAppendTextNewLine("first");
      string file = Path.Combine(Ui.NewTempDir(), "log.txt");
      log.SaveToFile(file, "HEADER");
      Assert.True(log.IsClear);
      // After saving, the log counts as clear even though it shows a notice with the file path.
      Assert.Contains("(Log saved to " + file + ")", log.Text);
      log.LogAppendTextNewLine("second");
      // The next append replaces the save notice, so only "second" remains.
      Assert.Equal("second" + Environment.NewLine, log.Text);
      log.SaveToFile(file, "HEADER");
      // The second save appends to the existing file after a line of 20 dashes. The header appears
      // once at the start, even though it is passed again.
      Assert.Equal("HEADER" + Environment.NewLine + Environment.NewLine + "first" + Environment.NewLine
        + Environment.NewLine + "--------------------" + Environment.NewLine + Environment.NewLine + "second" + Environment.NewLine, File.ReadAllText(file));
      // A path below a regular file cannot be written. The call throws, and an "ERROR: " line is
      // added to the log.
      Assert.ThrowsAny<Exception>(() => log.SaveToFile(Path.Combine(file, "no", "dir"), null));
      Assert.Contains("ERROR: ", log.Text);
    }
  }
}
