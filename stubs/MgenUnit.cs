// Stand-in for the guider unit, a device that these machines lack, for the tests. It sits on the
// far end of a pseudo-terminal that it creates (PortName is the port for MGEN.Connect), answers
// the bytes that MGEN (src/MGEN.cs) sends as the unit does, and keeps the state that those answers
// describe. Mono's SerialPort opens the pty with stubs/serial-shim.c preloaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MGEN_APP.Stubs
{
    internal class MgenUnit
    {
        private const int O_RDWR = 0x2;
        private const int O_NOCTTY = 0x100;

        private readonly int _Master;
        private bool _NormalMode;
        private bool _PoweredOff;
        private int _DitherBusyReads;
        private bool _StarsFound;
        private byte[] _Window;
        private bool _Calibrated;
        private bool _Guiding;

        public readonly string PortName;
        /// <summary>True while the boot loader runs, false once the firmware runs.</summary>
        public bool BootLoader;
        public bool ExternalExposure;
        public byte Leds = 0x29;
        public readonly byte[] Display = new byte[1024];
        /// <summary>The codes of the buttons pressed, in order.</summary>
        public readonly List<byte> Buttons = new List<byte>();
        /// <summary>How many times the dither status was read.</summary>
        public int DitherStatusReads;
        /// <summary>Its reply to the star search parameters query.</summary>
        public byte[] SearchSettings = { 0x00, 0x05, 0x10, 0x20 };
        /// <summary>How many replies it has sent. The one numbered StrayAt comes after a stray byte.</summary>
        public int Replies;
        public int StrayAt;
        /// <summary>The stars in its field: each a brightness, then its four window bytes.</summary>
        public byte[][] StarField =
        {
            new byte[] { 40, 10, 12, 30, 32 },
            new byte[] { 200, 60, 62, 90, 92 },
            new byte[] { 90, 100, 102, 20, 22 }
        };

        public MgenUnit(bool bootLoader = false)
        {
            BootLoader = bootLoader;
            _Master = posix_openpt(O_RDWR | O_NOCTTY);
            grantpt(_Master);
            unlockpt(_Master);
            var name = new StringBuilder(64);
            ptsname_r(_Master, name, (IntPtr)name.Capacity);
            PortName = name.ToString();
            new Thread(Run) { IsBackground = true }.Start();
        }

        private void Run()
        {
            while (true)
            {
                var command = Next();
                if (_PoweredOff)
                    continue;

                if (!_NormalMode)
                {
                    // The compatible protocol, spoken at power-up and again once the firmware starts.
                    if (command == 0xAA && Next() == 0x01 && Next() == 0x01)
                        Send(0x55, 0x03, 0x01, 0x80, (byte)(BootLoader ? 0x01 : 0x02));
                    else if (command == 0x42)
                        _NormalMode = true;
                }
                else if (command == 0xE2)
                    _PoweredOff = true;
                else if (BootLoader)
                {
                    if (command == 0xFF)
                        Send(0x00);
                    else if (command == 0xE1)
                    {
                        BootLoader = false;
                        _NormalMode = false;
                    }
                }
                else if (command == 0xFF)
                    Send(0xFF);
                else if (command == 0xA8)
                    Dither();
                else if (command == 0x5D)
                    Io();
                else if (command == 0xA2)
                    ExternalExposure = Next() == 0x03;
                else if (command == 0x9D)
                {
                    Next();
                    Send(0x00, (byte)(StarPresent() ? 0x40 : 0x00));
                }
                else if (command == 0xCA)
                    Autoguiding();
            }
        }

        private void Dither()
        {
            Send(0xA8);
            var function = Next();
            if (function == 0x01)
                _DitherBusyReads = 2;
            else if (function == 0x00)
            {
                DitherStatusReads++;
                Send((byte)(_DitherBusyReads > 0 ? 0x10 : 0x00));
                if (_DitherBusyReads > 0)
                    _DitherBusyReads--;
            }
        }

        private void Io()
        {
            var function = Next();
            if (function == 0x0D)
            {
                var offset = Next() + 256 * Next();
                Send(Display.Skip(offset).Take(Next()).ToArray());
            }
            else if (function == 0x01)
                Buttons.Add(Next());
            else if (function == 0x0A)
            {
                Next();
                Send(Leds);
            }
        }

        private void Autoguiding()
        {
            switch (Next())
            {
                case 0x92: // star search parameters
                    Send(SearchSettings);
                    break;
                case 0x30: // star search
                    if (_Guiding)
                    {
                        Send(0xF1);
                        break;
                    }
                    Send(0x00);
                    Next();
                    Next();
                    Next();
                    _StarsFound = StarField.Length > 0;
                    Send((byte)StarField.Length);
                    break;
                case 0x39: // star data
                    if (!_StarsFound)
                    {
                        Send(0xF2);
                        break;
                    }
                    Send(0x00);
                    Next();
                    Send(StarField.OrderBy(star => star[0]).Last());
                    break;
                case 0x3F: // guiding window
                    Send(0x00);
                    _Window = new[] { Next(), Next(), Next(), Next() };
                    Send(0x00);
                    break;
                case 0x20: // calibration, which here finishes at once
                    if (_Window == null)
                    {
                        Send(0xF2);
                        break;
                    }
                    Send(0x00);
                    _Calibrated = true;
                    break;
                case 0x29: // calibration running, calibration finished
                    Send(0x00, (byte)(_Calibrated ? 0x01 : 0x00));
                    break;
                case 0x03: // start guiding
                    Send((byte)(_Calibrated ? 0x00 : 0xF1));
                    _Guiding = _Calibrated;
                    break;
                case 0x10: // guiding query
                    Next();
                    Send((byte)(_Guiding ? 0x01 : 0x00));
                    break;
                case 0x01: // stop guiding
                    _Guiding = false;
                    Send(0x00);
                    break;
            }
        }

        private bool StarPresent()
        {
            return _Window != null && StarField.Any(star => star.Skip(1).SequenceEqual(_Window));
        }

        /// <summary>
        /// The next byte that MGEN sent. Reading the master fails while nobody holds the port open,
        /// so it waits and reads again.
        /// </summary>
        private byte Next()
        {
            var one = new byte[1];
            while (read(_Master, one, (IntPtr)1).ToInt64() != 1)
                Thread.Sleep(20);
            return one[0];
        }

        private void Send(params byte[] reply)
        {
            if (++Replies == StrayAt)
                write(_Master, new byte[1], (IntPtr)1);
            write(_Master, reply, (IntPtr)reply.Length);
        }

        [DllImport("libc")]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern int ptsname_r(int fd, StringBuilder name, IntPtr length);

        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    }
}
