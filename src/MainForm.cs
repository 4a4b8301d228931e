/*
 * Shows a window for choosing a serial port, connecting to a meter, showing its identity, sending
 * it settings and, once a second, sending it the loads of processors 0 and 1. Each connect
 * replaces the shared _meter, and the timer starts only after a port has opened. Send stays
 * disabled until then, so neither the settings nor the timer can reach _meter while it is null.
 * WndProc also brings the window forward when SingleInstanceApp posts its message.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace cpumeter0
{
    public class MainForm : Form
    {
        /// <summary>
        /// Null until the first ConnectMeter, which replaces it on every later connect.
        /// </summary>
        private MeterCommunicator _meter;
        private ComboBox _port;
        private Label _status;
        private Label _version;
        private Label _serial;
        private Label _model;
        private Label _load;
        private NumericUpDown _which;
        private NumericUpDown _interval;
        private NumericUpDown _divisor;
        private Button _send;
        private Timer _timer;
        /// <summary>
        /// Instance names "0" and "1" select the first two logical processors; the first NextValue
        /// of such a rate counter returns 0, so the first tick reports 0%.
        /// </summary>
        private PerformanceCounter _cpuLeft = new PerformanceCounter("Processor", "% Processor Time", "0");
        private PerformanceCounter _cpuRight = new PerformanceCounter("Processor", "% Processor Time", "1");

        public MainForm()
        {
            Text = "cpumeter0";
            AutoSize = true;
            // The window grows or shrinks to fit the panel of rows.
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BuildControls();
        }

        //
        // lay out the controls, one labelled row each
        //
        private void BuildControls()
        {
            FlowLayoutPanel rows = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            Controls.Add(rows);

            _port = new ComboBox { Name = "port", Width = 150 };
            // The list is filled once at construction; the box stays editable, so a port can also
            // be typed.
            _port.Items.AddRange(SerialPort.GetPortNames());
            Button connect = new Button { Name = "connect", Text = "Connect" };
            connect.Click += (sender, e) => ConnectMeter();
            AddRow(rows, "Port", _port, connect);

            _status = AddRow(rows, "Status", new Label { Name = "status", AutoSize = true });
            _version = AddRow(rows, "Version", new Label { Name = "version", AutoSize = true });
            _serial = AddRow(rows, "Serial", new Label { Name = "serial", AutoSize = true });
            _model = AddRow(rows, "Model", new Label { Name = "model", AutoSize = true });

            // With the default Minimum of 0 this allows meter 0 or 1.
            _which = AddRow(rows, "Meter", new NumericUpDown { Name = "which", Maximum = 1 });
            _interval = AddRow(rows, "Interval", new NumericUpDown { Name = "interval", Maximum = 99 });
            _divisor = AddRow(rows, "Divisor", new NumericUpDown { Name = "divisor", Maximum = 99 });
            _send = AddRow(rows, "Settings", new Button { Name = "send", Text = "Send", Enabled = false });
            _send.Click += (sender, e) => SendSettings();

            _load = AddRow(rows, "CPU load", new Label { Name = "load", AutoSize = true });

            // A Windows Forms timer ticks on the UI thread, so UpdateMeters can set labels
            // directly.
            _timer = new Timer { Interval = 1000 };
            _timer.Tick += (sender, e) => UpdateMeters();
        }

        /// <summary>
        /// Returns the control as its own type, so a caller can build, add and store it in one
        /// expression.
        /// </summary>
        private T AddRow<T>(FlowLayoutPanel rows, string text, T control, params Control[] more) where T : Control
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.Add(new Label { Text = text, Width = 70, TextAlign = ContentAlignment.MiddleLeft });
            row.Controls.Add(control);
            row.Controls.AddRange(more);
            rows.Controls.Add(row);
            return control;
        }

        private void ConnectMeter()
        {
            // Stopped first so no tick reaches a meter that is being replaced.
            _timer.Stop();
            // close the port of the meter connected before, so that it can be opened again
            _meter?.Disconnect();
            _meter = new MeterCommunicator(_port.Text);
            // The result of opening both enables Send and decides the branch below.
            _send.Enabled = _meter.OpenPort();
            if (!_send.Enabled)
            {
                _status.Text = "Cannot open " + _meter.PortName;
                // The timer stays stopped, so UpdateMeters never runs against a port that did not
                // open.
                return;
            }

            _status.Text = "Connected to " + _meter.PortName;
            _version.Text = _meter.GetDeviceVersion();
            _serial.Text = _meter.GetDeviceSerial();
            _model.Text = _meter.GetDeviceModelNumber();
            _timer.Start();
        }

        private void SendSettings()
        {
            // The decimal values are cast to int; for example meter 1, interval 5, divisor 12.
            bool ok = _meter.SendSettings((int)_which.Value, (int)_interval.Value, (int)_divisor.Value);
            _status.Text = ok ? "Settings sent" : "No response to settings";
        }

        //
        // the left meter shows the load of processor 0, the right one that of processor 1
        //
        private void UpdateMeters()
        {
            // The cast truncates, so 37.8% becomes 37.
            int left = (int)_cpuLeft.NextValue();
            int right = (int)_cpuRight.NextValue();
            _load.Text = left + "% / " + right + "%";
            // A failed send only changes the status; the timer keeps running and the next tick
            // tries again.
            if (!_meter.SendMeterVal(left, right))
            {
                _status.Text = "No response from meter";
            }
        }

        protected override void WndProc(ref Message m)
        {
            // a second start of the program asks this one to show its window
            if (m.Msg == SingleInstanceApp.ShowMainFormWndMsg)
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
            }
            // Every message, this one included, still gets the default handling.
            base.WndProc(ref m);
        }
    }
}
