/*
 * Drives a device over a serial port with a fixed byte command set. Every exchange goes through
 * Write, which sends bytes, sleeps for a given time and stores whatever has arrived in the shared
 * MgenAnswer buffer. Connect must run first: it configures and opens the port, runs a query and
 * normal-mode handshake at 9600 baud, switches to 250000 baud and, unless a no-op is echoed,
 * starts firmware and repeats the handshake. Most public methods wait in a polling loop while
 * Locked is set, then set it, run a command sequence in which later bytes depend on earlier
 * replies, and clear it. Results come back through out parameters, with negative or sentinel
 * values for missing or unexpected replies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MGEN_APP
{
    /// <summary>
    /// One port and one reply buffer serve every command, so two sequences must not interleave on
    /// the wire; the Locked flag is what the methods use to keep them apart.
    /// </summary>
    internal class MGEN
    {
        private static readonly byte[] MGCP_QUERY_DEVICE = { 0xAA, 0x01, 0x01 }; // CP query command
        private static readonly byte[] MGCP_BOOT_MODE = { 0x01, 0x80, 0x01 }; // CP answer for boot mode
        private static readonly byte[] MGCP_APP_MODE = { 0x01, 0x80, 0x02 }; // CP answer for app mode
        private static readonly byte MGCP_ENTER_NORMAL_MODE = 0x42; // CP app mode command
        private static readonly byte MGCMD_NOP1 = 0xFF; // Boot mode No-Operation command
        private static readonly byte MGCMDB_RUN_FIRMWARE = 0xE1; // Boot mode run-firmware command
        private static readonly byte MGCMD_RD_FUNCTIONS = 0xA8; // Read callback command
        private static readonly byte MGIO_READ_DISPLAY = 0x0D; // Read display callback command
        private static readonly byte MGCMD_IO_FUNCTIONS = 0x5D; // IO functions common command
        private static readonly byte MGIO_INSERT_BUTTON = 0x01; // IO insert button command
        private static readonly byte MGIO_GET_LED_STATES = 0x0A; // IO get LED states
        private static readonly byte MGCMDB_POWER_OFF = 0xE2; // Boot mode power off function
        private static readonly byte MGCMD_EXPO_FUNCTIONS = 0xA2; // Bulb functions common command
        private static readonly byte MGCMD_GET_LAST_FRAME = 0x9D; // Get last frame command
        private static readonly byte MGCMD_AG_FUNCTIONS = 0xCA; // Autoguiding functions
        private static readonly byte MGAG_QUERY = 0x10; // Is AG active?
        private static readonly byte MGAG_START_STARSEARCH = 0x30;
        private static readonly byte MGAG_STOP = 0x01;
        private static readonly byte MGAG_GET_STAR_DATA = 0x39;
        private static readonly byte MGAG_GET_IMAGING = 0x92;
        private static readonly byte MGAG_SET_GUIWIN = 0x3F;
        private static readonly byte MGAG_START_CALIBRATION = 0x20;
        private static readonly byte MGAG_QUERY_CALIBRATION = 0x29;
        private static readonly byte MGAG_START = 0x03;
        /// <summary>
        /// Configured and opened by Connect, and closed by Connect's failure path or by Disconnect.
        /// </summary>
        public SerialPort Connection = new SerialPort();
        /// <summary>
        /// Holds only the reply to the most recent Write or Read, since each one replaces it with a
        /// new array. It is null until the first exchange and an empty array when nothing arrived
        /// or the exchange threw.
        /// </summary>
        private byte[] MgenAnswer;

        public bool IsConnected { get; private set; }
        /// <summary>
        /// Set for the length of a command sequence. Waiting callers sleep 100 ms and call
        /// Application.DoEvents in a loop, so the UI keeps pumping messages while they wait.
        /// </summary>
        public bool Locked { get; set; }

        /// <summary>
        /// Returns 1 with IsConnected set when the device answers at 250000 baud, either with the
        /// no-op echo at once or after the firmware start path. It returns 0 and closes the port
        /// when the no-op gets no reply at all. Open throws for a bad or busy port, and that
        /// exception is not caught here.
        /// </summary>
        public int Connect(string ComPort, bool Boot = false)
        {
            Connection.PortName = ComPort;
            Connection.BaudRate = 9600;
            Connection.Parity = Parity.None;
            Connection.DataBits = 8;
            Connection.StopBits = StopBits.One;
            Connection.Handshake = Handshake.None;
            Connection.Open();
            Connection.DiscardOutBuffer();
            Connection.DiscardInBuffer();

            // The query reply is accepted only when it is exactly 5 bytes long and begins with
            // 0x55. Byte 1 is then the payload length and the payload starts at byte 2, so a reply
            // of 55 03 01 80 02 yields the payload 01 80 02, which equals MGCP_APP_MODE.
            Write(MGCP_QUERY_DEVICE, 100);
            if (5 == MgenAnswer.Count() && MgenAnswer[0] == 0x55)
            {
                var length = MgenAnswer[1];
                var payload = new byte[length];
                for (var i = 0; i < length; i++)
                    payload[i] = MgenAnswer[i + 2];

                // Either mode answer leads to the enter-normal-mode byte. Any other payload, or a
                // reply of the wrong shape, skips it and goes straight to the baud change.
                if (ByteCompare(payload, MGCP_BOOT_MODE) || ByteCompare(payload, MGCP_APP_MODE))
                {
                    Write(new[] { MGCP_ENTER_NORMAL_MODE }, 100); // Set normal mode
                    Thread.Sleep(100);
                }
            }


            // The no-op is sent at the higher rate. An echo of the same byte means the device
            // already answers there, and the method falls through to the success return at the
            // end.
            Connection.BaudRate = 250000;

            Write(new byte[] { MGCMD_NOP1 }, 100);

            if (MgenAnswer.Count() > 0)
            {
                // Any reply other than the echo leads to the run-firmware command, followed by a
                // full second handshake at 9600 baud.
                if (MgenAnswer[0] != MGCMD_NOP1)
                {
                    Write(new byte[] { MGCMDB_RUN_FIRMWARE }, 100);

                    // The input buffer is discarded between the two pauses, so bytes left over
                    // from the firmware start are not read as the reply to the next query.
                    Thread.Sleep(100);
                    Connection.DiscardInBuffer();
                    Thread.Sleep(1000);
                    Connection.BaudRate = 9600;

                    Write(MGCP_QUERY_DEVICE, 100);
                    if (5 == MgenAnswer.Count() && MgenAnswer[0] == 0x55)
                    {
                        var length = MgenAnswer[1];
                        var payload = new byte[length];
                        for (var i = 0; i < length; i++)
                            payload[i] = MgenAnswer[i + 2];

                        if (ByteCompare(payload, MGCP_BOOT_MODE) || ByteCompare(payload, MGCP_APP_MODE))
                        {
                            Write(new[] { MGCP_ENTER_NORMAL_MODE }, 100); // Set normal mode
                            Thread.Sleep(100);
                        }
                    }

                    // Normal mode is requested here whatever the query returned, before the link
                    // moves back to 250000 baud for all later commands.
                    Write(new[] { MGCP_ENTER_NORMAL_MODE }, 100); // Set normal mode
                    Connection.BaudRate = 250000;
                    Thread.Sleep(1000);

                    IsConnected = true;
                    return 1;
                }
            }
            else
            {
                Connection.Close();
                IsConnected = false;
                return 0;
            }

            IsConnected = true;
            return 1;
        }

        /// <summary>
        /// IsConnected is cleared even when the port was not open. Pending bytes in both directions
        /// are dropped before the port closes.
        /// </summary>
        public void Disconnect()
        {
            if (Connection.IsOpen)
            {
                Connection.DiscardInBuffer();
                Connection.DiscardOutBuffer();
                Connection.Close();
            }
            IsConnected = false;
        }

        /// <summary>
        /// Sends the read-functions byte followed by 0x01, then polls once a second until the
        /// device no longer reports busy. Both the poll and the wait for Locked pump UI messages,
        /// so the call blocks the caller without freezing the window.
        /// </summary>
        public void Dither()
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }

            Locked = true;

            var jam = false;

            Write(new[] { MGCMD_RD_FUNCTIONS }, 100);
            Write(new byte[] { 0x01 }, 100);
            var busy = true;
            // The non-short-circuit | evaluates both flags, and the loop goes on while either is
            // set. It ends only when a poll gets no reply, or when an echoed poll reports not
            // busy.
            while (busy | jam)
            {
                Write(new[] { MGCMD_RD_FUNCTIONS }, 100);
                // No reply reads as idle. A reply that is not the echo is a jam, polled again
                // until an echo clears it.
                if (MgenAnswer.Count() == 0)
                {
                    busy = false;
                }
                else if (MgenAnswer[0] == MGCMD_RD_FUNCTIONS)
                {
                    Write(new byte[1], 100);
                    // Busy is bit 4 (value 16) of the reply to the zero byte that follows the
                    // echo. For example, 0x10 keeps polling, while 0x00 or no reply ends the loop
                    // at the next check.
                    busy = MgenAnswer.Count() > 0 && (MgenAnswer[0] & 16) != 0;
                    jam = false;
                }
                else
                {
                    jam = true;
                }
                // One second passes between polls, with UI messages pumped after each.
                Thread.Sleep(1000);
                Application.DoEvents();
            }

            Locked = false;
        }

        /// <summary>
        /// Reads the 1024-byte display memory in five chunks and renders it as a 384 by 192 bitmap
        /// that the caller owns. Elapsed times are written to the console after the readout, the
        /// pixel pass and the merge.
        /// </summary>
        public Bitmap ReadDisplay()
        {
            Locked = true;
            var start = DateTime.Now;
            Console.WriteLine("GO");

            var displayMemory = new byte[1024];
            var width = 384;
            var height = 192;
            var imgs = new Bitmap[8];
            var sleep = 50;

            // Each chunk sends the IO prefix and the read-display byte, then a two-byte
            // little-endian offset and a count. The offsets are {0,0}=0, {255,0}=255,
            // {254,1}=254+256=510, {253,2}=253+512=765 and {252,3}=252+768=1020, and the counts
            // 255+255+255+255+4 add up to the 1024 bytes of the buffer.
            for (var i = 0; i < 5; i++)
            {
                // The first two bytes are read back at once with no wait. Any bytes that arrive
                // later are taken up by the read after the offset or after the count.
                Write(new[] { MGCMD_IO_FUNCTIONS }, 0);
                Write(new[] { MGIO_READ_DISPLAY }, 0);

                switch (i)
                {
                    case 0:
                        Write(new byte[] { 0, 0 }, sleep); // offset 0-254
                        Write(new byte[] { 255 }, sleep);
                        // Copy offsets are fixed per chunk and not taken from the reply length, so
                        // a short reply leaves zeros in the rest of its slice. Of the last reply
                        // only the four bytes that fit are kept.
                        MgenAnswer.CopyTo(displayMemory, 0);
                        break;
                    case 1:
                        Write(new byte[] { 255, 0 }, sleep); // offset 255-509
                        Write(new byte[] { 255 }, sleep);
                        MgenAnswer.CopyTo(displayMemory, 255);
                        break;
                    case 2:
                        Write(new byte[] { 254, 1 }, sleep); // offset 510-764
                        Write(new byte[] { 255 }, sleep);
                        MgenAnswer.CopyTo(displayMemory, 255 + 255);
                        break;
                    case 3:
                        Write(new byte[] { 253, 2 }, sleep); // offset 765-1019
                        Write(new byte[] { 255 }, sleep);
                        MgenAnswer.CopyTo(displayMemory, 255 + 255 + 255);
                        break;
                    case 4:
                        Write(new byte[] { 252, 3 }, sleep); // offset 1020-1023
                        Write(new byte[] { 4 }, sleep);
                        MgenAnswer.Take(4).ToArray().CopyTo(displayMemory, 255 + 255 + 255 + 255);
                        break;
                }
            }

            Console.WriteLine(DateTime.Now - start);
            Console.WriteLine("Readout completed");
            // Process the data
            var deviceX = 3;
            var deviceY = 3;
            // Band i takes bytes i*128 to i*128+127, one byte per column, and each bit of a byte
            // is one pixel row of that band.
            for (var i = 0; i < 8; i++)
            {
                imgs[i] = new Bitmap(width, 24);
                for (var j = 0; j < 128; j++)
                {
                    // The ~ operator widens the byte to an int, which is always negative here, so
                    // Convert.ToString gives 32 two's-complement digits and Substring(24, 8) keeps
                    // the low 8 inverted bits, most significant first. For example, 0x01 becomes
                    // 0xFFFFFFFE, which gives "11111110", so only k=7 takes the else branch.
                    var bits = Convert.ToString(~displayMemory[i * 128 + j], 2).Substring(24, 8);
                    for (var k = 0; k < 8; k++)
                        if (bits[k] == '1')
                        {
                            imgs[i].SetPixel(j * deviceX, k * deviceY, Color.FromArgb(255, 19, 7, 1));
                            imgs[i].SetPixel(j * deviceX + 1, k * deviceY, Color.FromArgb(255, 19, 7, 1));
                            imgs[i].SetPixel(j * deviceX + 2, k * deviceY, Color.FromArgb(255, 19, 7, 1));
                            imgs[i].SetPixel(j * deviceX, k * deviceY + 1, Color.FromArgb(255, 19, 7, 1));
                            imgs[i].SetPixel(j * deviceX + 1, k * deviceY + 1, Color.FromArgb(255, 19, 7, 1));
                            imgs[i].SetPixel(j * deviceX + 2, k * deviceY + 1, Color.FromArgb(255, 19, 7, 1));
                            imgs[i].SetPixel(j * deviceX, k * deviceY + 2, Color.FromArgb(255, 19, 7, 1));
                            imgs[i].SetPixel(j * deviceX + 1, k * deviceY + 2, Color.FromArgb(255, 19, 7, 1));
                            imgs[i].SetPixel(j * deviceX + 2, k * deviceY + 2, Color.FromArgb(255, 19, 7, 1));
                        }
                        else
                        {
                            // A lit block is shaded with two tones: the top row and the right
                            // column use 168,86,1, and the lower-left 2 by 2 cells use the
                            // brighter 200,100,1.
                            imgs[i].SetPixel(j * deviceX, k * deviceY, Color.FromArgb(255, 168, 86, 1));
                            imgs[i].SetPixel(j * deviceX + 1, k * deviceY, Color.FromArgb(255, 168, 86, 1));
                            imgs[i].SetPixel(j * deviceX + 2, k * deviceY, Color.FromArgb(255, 168, 86, 1));
                            imgs[i].SetPixel(j * deviceX, k * deviceY + 1, Color.FromArgb(255, 200, 100, 1));
                            imgs[i].SetPixel(j * deviceX + 1, k * deviceY + 1, Color.FromArgb(255, 200, 100, 1));
                            imgs[i].SetPixel(j * deviceX + 2, k * deviceY + 1, Color.FromArgb(255, 168, 86, 1));
                            imgs[i].SetPixel(j * deviceX, k * deviceY + 2, Color.FromArgb(255, 200, 100, 1));
                            imgs[i].SetPixel(j * deviceX + 1, k * deviceY + 2, Color.FromArgb(255, 200, 100, 1));
                            imgs[i].SetPixel(j * deviceX + 2, k * deviceY + 2, Color.FromArgb(255, 168, 86, 1));
                        }
                }
                // Rotate180FlipX gives the same result as a vertical flip. The most significant
                // bit, drawn at rows 0 to 2, therefore ends up at rows 21 to 23 of its band.
                imgs[i].RotateFlip(RotateFlipType.Rotate180FlipX);
            }
            Console.WriteLine(DateTime.Now - start);
            Console.WriteLine("Pixels moved");

            // Merge the images
            var full = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(full))
            {
                // go through each image and draw it on the final image
                graphics.DrawImage(imgs[0], 0, 0, width, 24);
                graphics.DrawImage(imgs[1], 0, 24, width, 24);
                graphics.DrawImage(imgs[2], 0, 48, width, 24);
                graphics.DrawImage(imgs[3], 0, 72, width, 24);
                graphics.DrawImage(imgs[4], 0, 96, width, 24);
                graphics.DrawImage(imgs[5], 0, 120, width, 24);
                graphics.DrawImage(imgs[6], 0, 144, width, 24);
                graphics.DrawImage(imgs[7], 0, 168, width, 24);
            }
            // Only the band bitmaps are disposed. The merged bitmap is returned, and the caller
            // must dispose it.
            foreach (var img in imgs)
                img.Dispose();
            Console.WriteLine(DateTime.Now - start);
            Console.WriteLine("Images merged");
            Locked = false;
            return full;
        }

        /// <summary>
        /// Runs the same five-chunk readout as ReadDisplay with 28 ms waits, but returns the 1024
        /// raw bytes without rendering them. It waits for Locked before starting.
        /// </summary>
        public byte[] ReadDisplayRaw(out bool Error)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }

            Locked = true;

            var displayMemory = new byte[1024];
            var sleep = 28;

            for (var i = 0; i < 5; i++)
            {
                Write(new[] { MGCMD_IO_FUNCTIONS }, 0);
                Write(new[] { MGIO_READ_DISPLAY }, 0);

                switch (i)
                {
                    case 0:
                        Write(new byte[] { 0, 0 }, sleep); // offset 0-254
                        Write(new byte[] { 255 }, sleep);
                        MgenAnswer.CopyTo(displayMemory, 0);
                        break;
                    case 1:
                        Write(new byte[] { 255, 0 }, sleep); // offset 255-509
                        Write(new byte[] { 255 }, sleep);
                        MgenAnswer.CopyTo(displayMemory, 255);
                        break;
                    case 2:
                        Write(new byte[] { 254, 1 }, sleep); // offset 510-764
                        Write(new byte[] { 255 }, sleep);
                        MgenAnswer.CopyTo(displayMemory, 255 + 255);
                        break;
                    case 3:
                        Write(new byte[] { 253, 2 }, sleep); // offset 765-1019
                        Write(new byte[] { 255 }, sleep);
                        MgenAnswer.CopyTo(displayMemory, 255 + 255 + 255);
                        break;
                    case 4:
                        Write(new byte[] { 252, 3 }, sleep); // offset 1020-1023
                        Write(new byte[] { 4 }, sleep);
                        MgenAnswer.Take(4).ToArray().CopyTo(displayMemory, 255 + 255 + 255 + 255);
                        break;
                }
            }

            Locked = false;
            Error = false;

            return displayMemory;
        }

        /// <summary>
        /// The button name is matched without regard to case and mapped to codes 0x00 to 0x06. For
        /// an unknown name only the two prefix bytes are sent, with no code byte after them.
        /// </summary>
        public void SendButton(string Button)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }

            Locked = true;

            Write(new[] { MGCMD_IO_FUNCTIONS }, 10);
            Write(new[] { MGIO_INSERT_BUTTON }, 10);

            switch (Button.ToUpper())
            {
                case "ESC":
                    Write(new byte[] { 0x00 }, 100);
                    break;

                case "SET":
                    Write(new byte[] { 0x01 }, 100);
                    break;

                case "LEFT":
                    Write(new byte[] { 0x02 }, 100);
                    break;

                case "RIGHT":
                    Write(new byte[] { 0x03 }, 100);
                    break;

                case "UP":
                    Write(new byte[] { 0x04 }, 100);
                    break;

                case "DOWN":
                    Write(new byte[] { 0x05 }, 100);
                    break;

                case "LONGESC":
                    Write(new byte[] { 0x06 }, 100);
                    break;
            }

            Locked = false;
        }

        /// <summary>
        /// State is the first byte of the reply, or 255 when nothing came back, so a real state of
        /// 255 cannot be told apart from no reply.
        /// </summary>
        public void GetLedStates(out byte State)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Write(new[] { MGCMD_IO_FUNCTIONS }, 10);
            Write(new[] { MGIO_GET_LED_STATES }, 10);
            Write(new byte[] { 0x01 }, 100);

            if (MgenAnswer.Count() > 0)
                State = MgenAnswer[0];
            else
                State = 255;
            Locked = false;
        }

        /// <summary>
        /// Sends the power-off byte with no wait and does not look at any reply.
        /// </summary>
        public void ShutDown()
        {
            Write(new[] { MGCMDB_POWER_OFF }, 0);
        }

        /// <summary>
        /// Sends the bulb-functions byte followed by 0x03. Any reply is ignored.
        /// </summary>
        public void MGEXP_SET_EXTERNAL_ON()
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Write(new[] { MGCMD_EXPO_FUNCTIONS }, 100);
            Write(new byte[] { 0x03 }, 100);

            Locked = false;
        }

        /// <summary>
        /// Sends the bulb-functions byte followed by 0x01, the same sequence as the on call apart
        /// from that one byte. Any reply is ignored.
        /// </summary>
        public void MGEXP_SET_EXTERNAL_OFF()
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Write(new[] { MGCMD_EXPO_FUNCTIONS }, 100);
            Write(new byte[] { 0x01 }, 100);

            Locked = false;
        }

        /// <summary>
        /// The reply must be exactly two bytes long. State is bit 6 (value 64) of the second byte,
        /// so a second byte of 0x40 gives true, and a reply of any other length gives false.
        /// </summary>
        public void IsStarPresent(out bool State)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Write(new[] { MGCMD_GET_LAST_FRAME }, 100);
            Write(new byte[1], 100);

            if (MgenAnswer.Count() == 2)
                State = (MgenAnswer[1] & 64) != 0;
            else
                State = false;

            Locked = false;
        }

        /// <summary>
        /// State is bit 0 of the first reply byte, and no reply reads as not active.
        /// </summary>
        public void IsGuidingActive(out bool State)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Write(new[] { MGCMD_AG_FUNCTIONS }, 100);
            Write(new[] { MGAG_QUERY }, 100);
            Write(new byte[] { 0x02 }, 100);

            if (MgenAnswer.Count() > 0)
                State = (MgenAnswer[0] & 1) != 0;
            else
                State = false;

            Locked = false;
        }

        /// <summary>
        /// The sense is inverted: State is true when bit 0 of the first reply byte is clear. A
        /// false result can mean either that bit 0 was set or that nothing came back.
        /// </summary>
        public void StopGuiding(out bool State)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Write(new[] { MGCMD_AG_FUNCTIONS }, 100);
            Write(new[] { MGAG_STOP }, 100);

            if (MgenAnswer.Count() > 0)
                State = (MgenAnswer[0] & 1) == 0;
            else
                State = false;

            Locked = false;
        }

        /// <summary>
        /// Settings is the whole reply array. Later exchanges put a new array in MgenAnswer and
        /// leave this one as it is. The fallback {0xFF} has length 1, so StarSearch treats it as
        /// missing settings.
        /// </summary>
        private void GetStarSearchSettings(out byte[] Settings)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Write(new[] { MGCMD_AG_FUNCTIONS }, 100);
            Write(new[] { MGAG_GET_IMAGING }, 100);

            if (MgenAnswer.Count() > 0)
                Settings = MgenAnswer;
            else
                Settings = new byte[] { 0xFF };

            Locked = false;
        }

        /// <summary>
        /// The settings are read first. That call takes and releases Locked itself, so this method
        /// waits for the lock a second time before sending the search. Replies 0xF0 to 0xF3 map to
        /// State 0 to 3, 0x00 starts the search and gives 99, any other byte gives -1, and no reply
        /// gives -2.
        /// </summary>
        public void StarSearch(out int State, out int Stars)
        {
            byte[] setting;
            GetStarSearchSettings(out setting);

            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Stars = 0;
            // Bytes 1 to 3 of the settings reply are the search parameters. Without them the
            // search is not started, and State is -2 as for no reply.
            if (setting.Length < 4)
            {
                State = -2;
                Locked = false;
                return;
            }
            Write(new[] { MGCMD_AG_FUNCTIONS }, 100);
            Write(new[] { MGAG_START_STARSEARCH }, 100);

            if (MgenAnswer.Count() > 0)
            {
                switch (MgenAnswer[0])
                {
                    case 0xF0:
                        State = 0;
                        break;

                    case 0xF1:
                        State = 1;
                        break;

                    case 0xF2:
                        State = 2;
                        break;

                    case 0xF3:
                        State = 3;
                        break;

                    case 0x00:
                        // Bytes 1 to 3 of the settings reply are sent back as the search
                        // parameters. The reply is read only after the 7 s pause, and its first
                        // byte is taken as the star count, 0 with no reply.
                        Write(new byte[] { setting[1] }, 0);
                        Write(new byte[] { setting[2], setting[3] }, 7000);
                        Stars = MgenAnswer.Count() > 0 ? MgenAnswer[0] : 0;
                        State = 99;
                        break;

                    default:
                        State = -1;
                        break;
                }
            }
            else
            {
                State = -2;
            }
            Locked = false;
        }

        /// <summary>
        /// On a first reply byte of 0x00, a zero byte is sent and Star becomes that whole reply,
        /// while State keeps its starting -3. Here -3 therefore marks success, and every other
        /// outcome leaves Star as {0xFF}.
        /// </summary>
        public void GetStarData(out int State, out byte[] Star)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            State = -3;
            Star = new byte[] { 0xFF };

            Write(new[] { MGCMD_AG_FUNCTIONS }, 100);
            Write(new[] { MGAG_GET_STAR_DATA }, 100);

            if (MgenAnswer.Count() > 0)
            {
                switch (MgenAnswer[0])
                {
                    case 0xF0:
                        State = 0;
                        break;

                    case 0xF1:
                        State = 1;
                        break;

                    case 0xF2:
                        State = 2;
                        break;

                    case 0xF3:
                        State = 3;
                        break;

                    case 0x00:
                        Write(new byte[1], 100);
                        Star = MgenAnswer;
                        break;

                    default:
                        State = -1;
                        break;
                }
            }
            else
            {
                State = -2;
            }
            Locked = false;
        }

        /// <summary>
        /// When the device accepts the command with 0x00, bytes 1 to 4 of Star go out as the new
        /// window. Replies 0xF0 to 0xF3 map to State 0 to 3, and any other byte maps to -1.
        /// </summary>
        public void SetNewGuidingWindow(byte[] Star, out int State)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            // State stays -3 on acceptance. Bytes 1 to 4 of Star are sent as the window, so a
            // shorter Star is not sent, and State is -2 as for no reply.
            State = -3;
            if (Star.Length < 5)
            {
                State = -2;
                Locked = false;
                return;
            }

            Write(new[] { MGCMD_AG_FUNCTIONS }, 100);
            Write(new[] { MGAG_SET_GUIWIN }, 100);

            if (MgenAnswer.Count() > 0)
            {
                switch (MgenAnswer[0])
                {
                    case 0xF0:
                        State = 0;
                        break;

                    case 0xF1:
                        State = 1;
                        break;

                    case 0xF2:
                        State = 2;
                        break;

                    case 0xF3:
                        State = 3;
                        break;

                    case 0x00:
                        Write(new[] { Star[1], Star[2], Star[3], Star[4] }, 100);
                        Star = MgenAnswer;
                        break;

                    default:
                        State = -1;
                        break;
                }
            }
            else
            {
                State = -2;
            }
            Locked = false;
        }

        /// <summary>
        /// Replies 0xF0 to 0xF3 map to State 0 to 3 and 0x00 to 4. Any other byte gives -1 and no
        /// reply gives -2, so the starting -3 is always replaced.
        /// </summary>
        public void Calibrate(out int State)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            State = -3;

            Write(new[] { MGCMD_AG_FUNCTIONS }, 100);
            Write(new[] { MGAG_START_CALIBRATION }, 100);

            if (MgenAnswer.Count() > 0)
            {
                switch (MgenAnswer[0])
                {
                    case 0xF0:
                        State = 0;
                        break;

                    case 0xF1:
                        State = 1;
                        break;

                    case 0xF2:
                        State = 2;
                        break;

                    case 0xF3:
                        State = 3;
                        break;

                    case 0x00:
                        State = 4;
                        break;

                    default:
                        State = -1;
                        break;
                }
            }
            else
            {
                State = -2;
            }
            Locked = false;
        }

        /// <summary>
        /// At least two reply bytes are needed. Their raw values, 0 to 255, become State and
        /// State2, and both are -1 otherwise.
        /// </summary>
        public void QueryCalibration(out int State, out int State2)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Write(new[] { MGCMD_AG_FUNCTIONS }, 100);
            Write(new[] { MGAG_QUERY_CALIBRATION }, 100);

            if (MgenAnswer.Count() > 1)
            {
                State = MgenAnswer[0];
                State2 = MgenAnswer[1];
            }
            else
            {
                State = -1;
                State2 = -1;
            }
            Locked = false;
        }

        /// <summary>
        /// State is true when bit 0 of the first reply byte is clear, the same test StopGuiding
        /// uses. No reply gives false.
        /// </summary>
        public void StartAutoguiding(out bool State)
        {
            while (Locked)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            Locked = true;

            Write(new[] { MGCMD_AG_FUNCTIONS }, 100);
            Write(new[] { MGAG_START }, 100);

            if (MgenAnswer.Count() > 0)
                State = (MgenAnswer[0] & 1) == 0;
            else
                State = false;

            Locked = false;
        }

        /// <summary>
        /// Every exchange goes through here: send, wait Sleep ms, then take whatever bytes have
        /// arrived as the reply. Bytes that arrive after the wait are picked up by the next Read
        /// and counted as that reply. Exceptions are swallowed, and a failed exchange reads as no
        /// reply.
        /// </summary>
        public void Write(byte[] Message, int Sleep = 100)
        {
            try
            {
                Connection.Write(Message, 0, Message.Count());
                Thread.Sleep(Sleep);
                Read();
            }
            catch
            {
                MgenAnswer = new byte[0];
            }
        }

        /// <summary>
        /// The buffer is sized to the bytes pending at the moment of the call, so it comes back
        /// empty when nothing has arrived. This is why every caller checks the count before
        /// indexing.
        /// </summary>
        public void Read()
        {
            MgenAnswer = new byte[Connection.BytesToRead];
            if (MgenAnswer.Length > 0)
                Connection.Read(MgenAnswer, 0, MgenAnswer.Length);
        }

        /// <summary>
        /// Compares element by element and returns false when the lengths differ. Two empty arrays
        /// compare equal.
        /// </summary>
        public bool ByteCompare(byte[] a1, byte[] b1)
        {
            if (a1.Length == b1.Length)
            {
                var i = 0;
                while (i < a1.Length && (a1[i] == b1[i]))
                    i++;
                if (i == a1.Length)
                    return true;
            }
            return false;
        }
    }
}
