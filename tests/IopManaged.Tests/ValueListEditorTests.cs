/*
 * Exercises the value-list dialog endpoint. Initialized opens it and sends Initialize with a value
 * list, a text and a byte, and answers every message the endpoint sends with false. DoModal blocks
 * in the dialog's modal loop, so a timer on the same thread acts on the open form one step per
 * tick and drives its TextBox, CheckBoxes and buttons. The tests then check DoModal's reply, the
 * edited list, the allow flags and the value checks the dialog asks of the host. They also check
 * that calls fail before Initialize and after Uninitialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Autodesk.Inventor.IPC;
using Xunit;

namespace IopManaged.Tests
{
    public class ValueListEditorTests
    {
        static Host Initialized(params string[] values)
        {
            var host = new Host("IOPxValueListEditor");
            host.Answer = (message, input) => Host.Bytes(false);
            // The strings are written through _Write by an action, so they go out as a single list
            // argument.
            host.Send("Initialize", (Action<BinaryWriter>)(w => w._Write(values)), "d0 * 2", (byte)3);
            return host;
        }

        // Runs one step per timer tick on the open dialog, then returns DoModal's reply; a failing
        // step or a dialog still open after the last step closes it, and the failure is rethrown.
        static int DoModal(Host host, params Action<Form>[] steps)
        {
            int next = 0;
            Exception failure = null;
            // A WinForms timer ticks on the thread that runs the modal loop, so the steps can
            // touch the form directly.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                // Ticks that come before the dialog is shown find no modal form and just wait.
                if (form == null)
                    return;
                try
                {
                    if (next == steps.Length)
                        throw new Exception("The dialog stayed open.");
                    steps[next++](form);
                }
                catch (Exception x)
                {
                    failure = x;
                    // Closing the form lets DoModal return, so the finally block can rethrow the
                    // failure.
                    form.Close();
                }
            };
            timer.Start();
            try
            {
                return host.Send("DoModal").ReadInt32();
            }
            finally
            {
                // Disposing the timer stops it, so it cannot act on a later test's dialog.
                timer.Dispose();
                if (failure != null)
                    ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        static TextBox Values(Form form) => form.Controls.OfType<TextBox>().Single();

        /// <summary>
        /// OK is clicked through the form's AcceptButton, Cancel through its CancelButton.
        /// </summary>
        static void Click(Form form, bool ok) => ((Button)(ok ? form.AcceptButton : form.CancelButton)).PerformClick();

        /// <summary>
        /// Expected replies: 1 after OK with edited text or an unchecked box, 5 after OK with no
        /// edit, 2 after Cancel.
        /// </summary>
        [Theory]
        [InlineData("text", true, 1)]
        [InlineData("check", true, 1)]
        [InlineData("", true, 5)]
        [InlineData("text", false, 2)]
        public void DoModalRepliesHowTheDialogWasClosed(string edit, bool ok, int reply)
        {
            Host host = Initialized("1 mm", "2 mm");
            host.Send("SetAllowCustomValue", true);
            Assert.Equal(reply, DoModal(host, form =>
            {
                if (edit == "text")
                    Values(form).Text = "1 mm\r\n3 mm";
                if (edit == "check")
                    form.Controls.OfType<CheckBox>().First(c => c.Checked).Checked = false;
                Click(form, ok);
            }));
        }

        [Fact]
        public void GetListValuesGivesTheEditedValuesWithoutEmptyLines()
        {
            Host host = Initialized("1 mm", "2 mm");
            DoModal(host, form =>
            {
                // Blank lines, including the one after the final line break, are dropped; the
                // reply is a count followed by the strings.
                Values(form).Text = "1 mm\r\n\r\n4 mm\r\n";
                Click(form, true);
            });
            BinaryReader reply = host.Send("GetListValues");
            Assert.Equal(2, reply.ReadInt32());
            Assert.Equal(new[] { "1 mm", "4 mm" }, new[] { reply._ReadString(), reply._ReadString() });
        }

        [Theory]
        [InlineData("AllowCustomValue")]
        [InlineData("AllowCustomOrder")]
        public void AllowFlagsRoundTrip(string flag)
        {
            Host host = Initialized("1 mm");
            foreach (bool value in new[] { true, false })
            {
                host.Send("Set" + flag, value);
                Assert.Equal(value, host.Send("Get" + flag).ReadBoolean());
            }
        }

        [Fact]
        public void AnInvalidValueKeepsTheDialogOpenUntilItIsMended()
        {
            Host host = Initialized("1 mm");
            var asked = new List<string>();
            // IsRealParameter is answered true, and every other message is treated as a check of
            // one value, which fails only for "bad".
            host.Answer = (message, input) =>
            {
                if (message == "IsRealParameter")
                    return Host.Bytes(true);
                asked.Add(input._ReadString());
                return Host.Bytes(asked.Last() != "bad");
            };
            int reply = DoModal(host,
                form =>
                {
                    Values(form).Text = "1 mm\r\nbad\r\n2 mm";
                    Click(form, true);
                },
                form =>
                {
                    // Checking stops at the first failing value, so "2 mm" is never asked, and a
                    // label naming "bad" keeps the dialog open.
                    Assert.True(form.Visible);
                    Assert.Equal(new[] { "1 mm", "bad" }, asked);
                    Assert.Contains(form.Controls.OfType<Label>(), label => label.Text.Contains("bad"));
                    Values(form).Text = "1 mm\r\n2 mm";
                    Click(form, true);
                });
            Assert.Equal(1, reply);
            // After the mend, the whole list is checked again from its first value.
            Assert.Equal(new[] { "1 mm", "bad", "1 mm", "2 mm" }, asked);
            // IsRealParameter is the first message the endpoint sends.
            Assert.Equal("IsRealParameter", host.Received[0].Message);
        }

        [Fact]
        public void UninitializeEndsTheDialog()
        {
            Host host = Initialized("1 mm");
            host.Send("Uninitialize");
            // After Uninitialize, GetListValues throws the same ArgumentNullException as before
            // Initialize.
            Assert.Throws<ArgumentNullException>(() => host.Send("GetListValues"));
        }

        [Fact]
        public void InitializeAgainDisposesTheOldDialog()
        {
            Host host = Initialized("1 mm");
            Form old = null;
            DoModal(host, form =>
            {
                old = form;
                Click(form, false);
            });
            host.Send("Initialize", (Action<BinaryWriter>)(w => w._Write(new[] { "2 mm" })), "d0", (byte)3);
            // A second Initialize disposes the dialog left by the first one.
            Assert.True(old.IsDisposed);
        }

        [Theory]
        [InlineData("DoModal")]
        [InlineData("GetListValues")]
        [InlineData("Uninitialize")]
        public void NothingWorksBeforeInitialize(string message)
        {
            Assert.Throws<ArgumentNullException>(() => new Host("IOPxValueListEditor").Send(message));
        }
    }
}
