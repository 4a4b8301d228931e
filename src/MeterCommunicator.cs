using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace cpumeter0
{
    public class MeterCommunicator
    {
        private string _portname;
        private SerialPort _port;

        /// <summary>
        /// Nothing is opened here; the port opens on the first command.
        /// </summary>
        public MeterCommunicator(string comportName)
        {
            _portname = comportName;
            _port = null;
        }

        /// <summary>
        /// This closes the port if the owner never called Disconnect.
        /// </summary>
        ~MeterCommunicator()
        {
            Disconnect();
        }

        private bool Connect()
        {
            if (_port == null)
            {
                try
                {
                    _port = new SerialPort(_portname);
                    // The 1000 ms ReadTimeout bounds each single-character read in DoCommand.
                    _port.BaudRate = 19200;
                    _port.ReadTimeout = 1000;
                    _port.Open();
                }
                catch
                {
                    // This releases a port that was created but failed to open. Leaving _port null
                    // lets the next Connect retry.
                    if (_port != null)
                        _port.Close();
                    _port = null;
                    return false;
                }
            }
            return true;
        }

        public void Disconnect()
        {
            if (_port != null)
            {
                _port.Close();
                _port = null;
            }
        }

        //
        // transmit a character array and get an expected response from the meter device.
        // connect and disconnect from the port here,
        // as we don't always want to do this between transmissions
        //
        private string ConnectAndDoCommand(char[] cmdarray)
        {
            if (!OpenPort())
            {
                return null;
            }

            string resp = DoCommand(cmdarray);

            Disconnect();

            return resp;
        }

        private string DoCommand(char[] cmdarray)
        {
            bool complete = false;
            try
            {
                _port.Write(cmdarray, 0, cmdarray.Length);

                List<char> data = new List<char>();
                // The deadline is 1000 ms after the write. Each Read also waits at most
                // ReadTimeout (1000 ms), so a silent device throws a TimeoutException and the
                // catch below returns null.
                long msLate = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 1000;

                // read the response
                while (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond < msLate)
                {
                    char[] arr = new char[1];
                    _port.Read(arr, 0, 1);
                    // The '!' terminator is consumed but never added to the returned string.
                    if (arr[0] == '!')
                    {
                        // normally the response will end in '!' but don't bother to verify the prefix of the
                        // response sequence because we have already verified it by sending an unambiguous
                        // command, and the meter device cannot send anything else.
                        //
                        complete = true;
                        break;
                    }
                    else
                    {
                        data.Add(arr[0]);
                        // Past 1000 characters the loop stops without a terminator, so the result
                        // is null rather than a truncated reply.
                        if (data.Count > 1000)
                        {
                            // DOS avoidance
                            break;
                        }
                    }
                }

                // convert the whole thing to a string
                string response = new string(data.ToArray());
                // Only a reply ending in '!' counts; a partial reply is discarded.
                return complete ? response : null;
            }
            catch
            {
                // Any exception closes the port, so the next Connect opens a fresh one.
                Disconnect();
                return null;
            }
        }


        //
        // encode a two-digit value and add the characters to the list
        //
        private void AddTwoDigitsToCmd(List<char> cmd, int val)
        {
            // Only the last two decimal digits are sent, so 123 is sent as "23".
            cmd.Add(Convert.ToChar(((val / 10) % 10) + '0'));
            cmd.Add(Convert.ToChar(((val / 1) % 10) + '0'));
        }

        //
        // form the command a) to set the value on one of the two meters, and b) get the response.
        //
        private List<char> MakeMeterCommand(int midx, int val)
        {
            List<char> cmdarray = new List<char>();

            // Clamped to 100 so three digits always suffice. For example, left 42 gives " m0042"
            // and right 250 gives " m1100". midx must be a single digit.
            if (val > 100)
                val = 100;

            cmdarray.Add(' ');
            cmdarray.Add('m');
            cmdarray.Add(Convert.ToChar('0' + midx));
            cmdarray.Add(Convert.ToChar(((val / 100) % 10) + '0'));
            cmdarray.Add(Convert.ToChar(((val / 10) % 10) + '0'));
            cmdarray.Add(Convert.ToChar(((val / 1) % 10) + '0'));

            return cmdarray;
        }

        //
        // encode the double-sweep command
        //
        public bool SendMeterVal(int left, int right)
        {
            // The right command is sent only if the left one got a reply. On failure the port is
            // closed; on success it stays open for the next call.
            List<char> cmdarray_left = MakeMeterCommand(0, left);
            List<char> cmdarray_right = MakeMeterCommand(1, right);

            bool ok = true;

            // connect and disconnect here because we want to send both commands together
            Connect();

            string resp = DoCommand(cmdarray_left.ToArray());
            if (resp == null)
            {
                ok = false;
            }

            if (ok)
            {
                resp = DoCommand(cmdarray_right.ToArray());
                if (resp == null)
                {
                    ok = false;
                }
            }

            if (!ok)
            {
                Disconnect();
            }

            return ok;
        }

        //
        // encode the devsettings command to set the update interval and divisor value of the moving average filter
        // into the firmware
        //
        public bool SendSettings(int which, int intvl, int divisor)
        {
            List<char> cmd = new List<char>();

            cmd.Add(' ');
            cmd.Add('d');
            cmd.Add(Convert.ToChar('0' + which));

            // For example, which 1, intvl 5 and divisor 12 give " d10512".
            AddTwoDigitsToCmd(cmd, intvl);
            AddTwoDigitsToCmd(cmd, divisor);

            // The port is left open after this command.
            Connect();

            return (DoCommand(cmd.ToArray()) != null);
        }

        //
        // encode the command to get the version, serial number or model number of the device
        //
        public string GetDeviceVersion()
        {
            List<char> cmd = new List<char>();

            cmd.Add(' ');
            cmd.Add('h');
            cmd.Add('9');
            cmd.Add('6');
            cmd.Add('9');
            cmd.Add('4');

            Connect();

            return DoCommand(cmd.ToArray());
        }

        public string GetDeviceSerial()
        {
            List<char> cmd = new List<char>();

            cmd.Add(' ');
            cmd.Add('s');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');

            Connect();

            return DoCommand(cmd.ToArray());
        }

        public string GetDeviceModelNumber()
        {
            List<char> cmd = new List<char>();

            cmd.Add(' ');
            cmd.Add('t');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');
            cmd.Add('0');

            Connect();

            return DoCommand(cmd.ToArray());
        }

        public bool OpenPort()
        {
            // A port object that exists but is no longer open is dropped and recreated.
            if (_port != null && !_port.IsOpen)
            {
                Disconnect();
            }

            if (_port == null && !Connect())
            {
                return false;
            }

            return true;
        }

        public string PortName
        {
            get { return _portname; }
        }
    }
}
