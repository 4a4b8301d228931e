/*
 * xUnit tests that drive MainForm through its named controls and simulated clicks. Each test gets
 * a fresh class instance, which starts a Python device process, queues its output lines, and reads
 * the port from the first line starting with "/dev/". The tests then compare labels with the
 * expected identity and status, and check the commands the device echoes back. One test checks the
 * single-instance mutex and the show-window message through reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace cpumeter0
{
    //
    // each test runs against its own stand-in meter device, stubs/meterdevice.py, which prints its port and then
    // every command that it receives
    //
    public class CpuMeterTests : IDisposable
    {
        private Process _device;
        /// <summary>
        /// Filled from the process's output thread and drained on the test thread by Received.
        /// </summary>
        private BlockingCollection<string> _received = new BlockingCollection<string>();
        private string _port;
        /// <summary>
        /// The form is never run with Application.Run, so any test that needs timer ticks pumps
        /// messages itself.
        /// </summary>
        private MainForm _form = new MainForm();

        public CpuMeterTests()
        {
            _device = Process.Start(new ProcessStartInfo("python3", "meterdevice.py")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Null data marks the end of the stream and is dropped.
            _device.OutputDataReceived += (sender, e) => { if (e.Data != null) _received.Add(e.Data); };
            _device.BeginOutputReadLine();
            // Null if no such line arrives in time.
            _port = Received("/dev/");
        }

        public void Dispose()
        {
            _device.Kill();
            _form.Dispose();
        }

        // the next line from the device that starts with the prefix, skipping the others
        private string Received(string prefix)
        {
            string line;
            // The 5000 ms timeout applies to each take, so non-matching lines keep extending the
            // wait.
            while (_received.TryTake(out line, 5000))
            {
                if (line.StartsWith(prefix))
                    return line;
            }
            return null;
        }

        private T Control<T>(string name) where T : Control
        {
            // Searches nested rows too, because each control sits inside a row panel; throws if
            // the name is missing.
            return (T)_form.Controls.Find(name, true)[0];
        }

        private void Connect(string port)
        {
            _form.Show();
            Control<ComboBox>("port").Text = port;
            Control<Button>("connect").PerformClick();
        }

        [Fact]
        public void FirstStartRunsAndShowsItsWindowOnRequestAndStopReleases()
        {
            Assert.True(SingleInstanceApp.StartAndCheckIfWeCanRun());
            string guid = typeof(MainForm).Assembly.GetCustomAttribute<GuidAttribute>().Value;
            // Runs on another thread because a mutex can be reacquired by the thread that owns it;
            // WaitOne(0) returns at once.
            Func<bool> otherTakes = () => Task.Run(() => Mutex.OpenExisting(@"Local\" + guid).WaitOne(0)).Result;
            Assert.False(otherTakes());

            Assert.False(_form.Visible);
            // Reading Handle creates the window handle; WndProc is protected, so it is called by
            // reflection.
            object[] args = { Message.Create(_form.Handle, SingleInstanceApp.ShowMainFormWndMsg, IntPtr.Zero, IntPtr.Zero) };
            typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, args);
            Assert.True(_form.Visible);

            SingleInstanceApp.Stop();
            Assert.True(otherTakes());
        }

        [Fact]
        public void ConnectShowsTheDeviceIdentity()
        {
            Connect(_port);
            Assert.Equal("Connected to " + _port, Control<Label>("status").Text);
            Assert.Equal("1.04", Control<Label>("version").Text);
            Assert.Equal("CM0001234", Control<Label>("serial").Text);
            Assert.Equal("CPM-2", Control<Label>("model").Text);

            // connecting again closes the port of the first connection
            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            object first = typeof(MainForm).GetField("_meter", field).GetValue(_form);
            Connect(_port);
            Assert.Equal("Connected to " + _port, Control<Label>("status").Text);
            // Checks that the first communicator's _port field is null after the second connect.
            Assert.Null(typeof(MeterCommunicator).GetField("_port", field).GetValue(first));
        }

        [Fact]
        public void ConnectToNoPortCannotOpen()
        {
            Connect("");
            // The status ends right after the prefix, with no port name.
            Assert.Equal("Cannot open ", Control<Label>("status").Text);
        }

        [Fact]
        public void SendGivesTheDeviceTheSettings()
        {
            Connect(_port);
            Control<NumericUpDown>("which").Value = 1;
            Control<NumericUpDown>("interval").Value = 5;
            Control<NumericUpDown>("divisor").Value = 12;
            Control<Button>("send").PerformClick();
            // Expected as "d", the meter digit, then interval and divisor as two digits each.
            Assert.Equal("d10512", Received("d"));
            Assert.Equal("Settings sent", Control<Label>("status").Text);
        }

        [Fact]
        public void TimerSendsTheProcessorLoadsToTheMeters()
        {
            Connect(_port);
            // Up to 100 × 50 ms; DoEvents lets the timer tick, since no message loop runs.
            for (int i = 0; i < 100 && Control<Label>("load").Text == ""; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // Substring(2) drops "m0", so "m0042" gives 42.
            Assert.InRange(int.Parse(Received("m0").Substring(2)), 0, 100);
            Assert.InRange(int.Parse(Received("m1").Substring(2)), 0, 100);
        }

        [Fact]
        public void MeterValuesAreCappedAt100()
        {
            // 150 is expected to arrive capped, as "m1100".
            Assert.True(new MeterCommunicator(_port).SendMeterVal(42, 150));
            Assert.Equal("m0042", Received("m"));
            Assert.Equal("m1100", Received("m"));
        }
    }
}
