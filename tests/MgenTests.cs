using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using MGEN_APP.Stubs;
using Xunit;

namespace MGEN_APP.Tests
{
    /// <summary>
    /// Each test drives MGEN as the main window does, against its own stand-in unit.
    /// </summary>
    public class MgenTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so every test has
        /// its own driver and its port is closed at the end.
        /// </summary>
        private readonly MGEN _Mgen = new MGEN();

        public void Dispose()
        {
            // Several tests have already disconnected by this point, so a second Disconnect must
            // not throw.
            _Mgen.Disconnect();
        }

        private MgenUnit ConnectedUnit()
        {
            // Each unit makes its own pseudo-terminal, so tests never share a port.
            var unit = new MgenUnit();
            Assert.Equal(1, _Mgen.Connect(unit.PortName));
            return unit;
        }

        [Fact]
        public void Connect_FindsTheUnit_AndDisconnectClosesThePort()
        {
            var unit = ConnectedUnit();
            Assert.True(_Mgen.IsConnected);

            _Mgen.Disconnect();
            Assert.False(_Mgen.IsConnected);
            Assert.False(_Mgen.Connection.IsOpen);
            // Reconnecting to the same unit shows that the port was released.
            Assert.Equal(1, _Mgen.Connect(unit.PortName));
        }

        [Fact]
        public void Connect_FromTheBootLoader_StartsTheFirmware()
        {
            var unit = new MgenUnit(bootLoader: true);
            Assert.Equal(1, _Mgen.Connect(unit.PortName));
            Assert.False(unit.BootLoader);

            _Mgen.GetLedStates(out var leds);
            Assert.Equal(unit.Leds, leds);
        }

        [Fact]
        public void Connect_ToAPortThatCannotOpen_Throws()
        {
            // ThrowsAny also accepts types derived from IOException.
            Assert.ThrowsAny<IOException>(() => _Mgen.Connect("/dev/no-such-port"));
        }

        [Fact]
        public void ShutDown_LeavesAUnitThatAnswersNothing()
        {
            var unit = ConnectedUnit();
            _Mgen.ShutDown();

            _Mgen.GetLedStates(out var leds);
            Assert.Equal(255, leds);
            _Mgen.Disconnect();
            // A unit that answers nothing is not found: Connect gives 0 and leaves the port
            // closed.
            Assert.Equal(0, _Mgen.Connect(unit.PortName));
            Assert.False(_Mgen.IsConnected);
            Assert.False(_Mgen.Connection.IsOpen);
        }

        [Fact]
        public async Task Dither_ReturnsOnceTheUnitReportsItIdle()
        {
            var unit = ConnectedUnit();
            _Mgen.Dither();
            // Two reads while the dither runs, then the one that finds it idle.
            Assert.Equal(3, unit.DitherStatusReads);

            // A stray byte ahead of a poll's echo: polling goes on until the unit reports idle.
            unit.StrayAt = unit.Replies + 2;
            var dither = Task.Run(() => _Mgen.Dither());
            // If the dither hangs, WhenAny gives back the delay task, so the test fails after 20 s
            // instead of blocking.
            Assert.Same(dither, await Task.WhenAny(dither, Task.Delay(20000)));
            // Three more reads, the same number as without the stray byte.
            Assert.Equal(6, unit.DitherStatusReads);

            // A unit that answers no poll ends the dither and leaves the driver free.
            _Mgen.ShutDown();
            // This must return even though no poll is answered.
            _Mgen.Dither();
            _Mgen.GetLedStates(out var leds);
            Assert.Equal(255, leds);
        }

        [Fact]
        public void ReadDisplay_GivesTheUnitsDisplayMemory()
        {
            var unit = ConnectedUnit();
            for (var i = 0; i < unit.Display.Length; i++)
                unit.Display[i] = (byte)(i * 7 + i / 256);
            Assert.Equal(unit.Display, _Mgen.ReadDisplayRaw(out var error));
            Assert.False(error);

            Array.Clear(unit.Display, 0, unit.Display.Length);
            unit.Display[0] = 0x80; // page 0, column 0: bit 7 set, bit 6 clear
            unit.Display[129] = 0x01; // page 1, column 1: bit 0 set
            var lit = Color.FromArgb(255, 168, 86, 1).ToArgb();
            var dark = Color.FromArgb(255, 19, 7, 1).ToArgb();
            using (var image = _Mgen.ReadDisplay())
            {
                // Each display pixel is drawn as a 3 × 3 block, so 128 columns by 64 rows give 384
                // by 192. Bit 7 of page 0 is row 7, drawn at y 21 to 23, and bit 6 is row 6, at y
                // 18 to 20.
                Assert.Equal(new Size(384, 192), image.Size);
                // Bit 7 is drawn on the bottom row of its page strip, bit 0 on the top row.
                Assert.Equal(lit, image.GetPixel(0, 23).ToArgb());
                Assert.Equal(dark, image.GetPixel(0, 20).ToArgb());
                // Page 1 begins at row 8, so bit 0 of column 1 fills x 3 to 5 and y 24 to 26. Bit
                // 1 below it, ending at y 29, stays dark.
                Assert.Equal(lit, image.GetPixel(3, 26).ToArgb());
                Assert.Equal(dark, image.GetPixel(3, 29).ToArgb());
            }

            // A late byte ahead of the last chunk: the 1024 bytes are filled, and no more.
            unit.StrayAt = unit.Replies + 5;
            // ReadDisplay must not throw when the stray byte arrives.
            _Mgen.ReadDisplay().Dispose();
            unit.StrayAt = unit.Replies + 5;
            Assert.Equal(1024, _Mgen.ReadDisplayRaw(out error).Length);
        }

        [Fact]
        public void SendButton_MatchesNamesInAnyCase_AndSendsNoCodeForAnUnknownName()
        {
            var unit = ConnectedUnit();
            _Mgen.SendButton("Up");
            _Mgen.SendButton("longesc");
            _Mgen.SendButton("PAUSE");
            // Three names give two codes: one name matches no button.
            Assert.Equal(new byte[] { 0x04, 0x06 }, unit.Buttons);
        }

        [Fact]
        public void GetLedStates_GivesTheUnitsByte()
        {
            var unit = ConnectedUnit();
            _Mgen.GetLedStates(out var leds);
            Assert.Equal(unit.Leds, leds);

            // An exchange that fails is no reply, not the one before it.
            _Mgen.Disconnect();
            _Mgen.GetLedStates(out leds);
            // 255 stands for no reply.
            Assert.Equal(255, leds);
        }

        [Fact]
        public void ExternalExposureSignal_TurnsOnAndOff()
        {
            var unit = ConnectedUnit();
            _Mgen.MGEXP_SET_EXTERNAL_ON();
            Assert.True(unit.ExternalExposure);
            _Mgen.MGEXP_SET_EXTERNAL_OFF();
            Assert.False(unit.ExternalExposure);
        }

        [Fact]
        public void Guiding_FromStarSearchToStop()
        {
            var unit = ConnectedUnit();
            _Mgen.StarSearch(out var state, out var stars);
            Assert.Equal(99, state);
            // The stub's field holds three stars.
            Assert.Equal(3, stars);

            _Mgen.GetStarData(out state, out var star);
            Assert.Equal(-3, state);
            Assert.Equal(unit.StarField[1], star); // the brightest
            _Mgen.SetNewGuidingWindow(star, out state);
            Assert.Equal(-3, state);
            _Mgen.IsStarPresent(out var present);
            Assert.True(present);

            _Mgen.Calibrate(out state);
            Assert.Equal(4, state);
            _Mgen.QueryCalibration(out var running, out var finished);
            // The stub finishes calibration at once, so it is no longer running.
            Assert.Equal(0, running);
            Assert.Equal(1, finished);

            _Mgen.StartAutoguiding(out var started);
            Assert.True(started);
            _Mgen.IsGuidingActive(out var active);
            Assert.True(active);
            _Mgen.StarSearch(out state, out stars);
            Assert.Equal(1, state); // refused while guiding

            _Mgen.StopGuiding(out var stopped);
            Assert.True(stopped);
            _Mgen.IsGuidingActive(out active);
            Assert.False(active);
        }

        [Fact]
        public void Guiding_IsRefusedOutOfOrder()
        {
            var unit = ConnectedUnit();
            _Mgen.GetStarData(out var state, out var star);
            // No search has run yet, so the state is 2 and the star is the single byte 0xFF rather
            // than four window bytes.
            Assert.Equal(2, state);
            Assert.Equal(new byte[] { 0xFF }, star);
            // Without search parameters or a star's window bytes, nothing is started.
            unit.SearchSettings = new byte[0];
            _Mgen.StarSearch(out state, out var stars);
            Assert.Equal(-2, state);
            // This one-byte star gives no window, so calibration and guiding are refused next.
            _Mgen.SetNewGuidingWindow(star, out state);
            Assert.Equal(-2, state);
            _Mgen.Calibrate(out state);
            Assert.Equal(2, state);
            _Mgen.StartAutoguiding(out var started);
            Assert.False(started);
        }
    }
}
