/*
 * Checks that Rapport.CreateFromString turns one captured measurement cycle into header fields,
 * per-tap ratios, no-load currents and angles, and averaged short-circuit readings. Each test
 * parses the text from Cycle through Parse, which first switches to a French culture. Every
 * expected value is worked out by hand from that capture, so changing a row in Cycle means
 * recomputing the assertions that read it.
 */
using System.Globalization;
using IHM_RMT.Documents;
using Xunit;

namespace IHM_RMT.Tests
{
    public class RapportTests
    {
        // Capture d'un cycle, lignes terminées par CR LF comme l'appareil les envoie.
        private static string Cycle(string injected = "entre phases", string measured = "entre phases")
        {
            // Three taps of three phases each. Only tap 2 carries I0, X, Y and F in the no-load
            // table. The short-circuit table lists each tap's phases twice.
            return string.Join("\r\n", new[]
            {
                "Appareil de mesure RMT 3",
                "Version 2.4",
                "Rapport 20000 V / 400 V Dyn11",
                "Tensions inject?es " + injected,
                "Tensions mesur?es " + measured,
                "Test Tension Primaire entre phases 1 = 400.5",
                "Test Tension Primaire entre phases 2 = 401.0",
                "Test Tension Primaire entre phases 3 = 399.5",
                "MESURES A VIDE:",
                "Pos:Ph:U1:U2:I0:X:Y:F",
                "---------------------",
                "1:1:21000.0:400.0:-:-:-:-",
                "1:2:21000.0:400.0:-:-:-:-",
                "1:3:21000.0:400.0:-:-:-:-",
                "2:1:20000.0:400.0:0.52:0.0:-1.0:50.1",
                "2:2:20000.0:400.0:0.48:1.0:1.0:49.9",
                "2:3:20000.0:500.0:0.50:-1.0:0.0:50.0",
                "3:1:19000.0:400.0:-:-:-:-",
                "3:2:19000.0:400.0:-:-:-:-",
                "3:3:19000.0:400.0:-:-:-:-",
                "",
                "",
                "MESURES EN COURT CIRCUIT:",
                "Pos:Ph:U:-:I:W:-",
                "----------------",
                "1:1:400.0:-:10.0:9.6:-",
                "1:2:400.0:-:11.0:9.9:-",
                "1:3:400.0:-:12.0:10.8:-",
                "1:1:402.0:-:10.4:9.2:-",
                "1:2:402.0:-:11.4:10.1:-",
                "1:3:402.0:-:12.4:11.0:-",
                "2:1:398.0:-:9.0:8.1:-",
                "2:2:398.0:-:9.5:8.6:-",
                "2:3:398.0:-:10.0:9.0:-",
                "2:1:399.0:-:9.2:8.3:-",
                "2:2:399.0:-:9.7:8.7:-",
                "2:3:399.0:-:10.2:9.2:-",
            }) + "\r\n";
        }

        // Le programme tourne sous un réglage régional français.
        private static Rapport Parse(string text)
        {
            // fr-FR uses a comma as decimal separator, so the dotted values in the capture test
            // parsing that does not follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            return Rapport.CreateFromString(text);
        }

        [Fact]
        public void ReadsHeader()
        {
            Rapport rapport = Parse(Cycle());

            Assert.Equal(new[] { 400.5m, 401.0m, 399.5m }, rapport.Header.Voltages);
            // The '?' in the capture's voltage lines comes back as 'é', and Version joins the
            // first two lines with a space.
            Assert.Equal("Dyn11", rapport.Header.DeviceRatio);
            Assert.Equal("Appareil de mesure RMT 3 Version 2.4", rapport.Header.Version);
            Assert.Equal("Tensions injectées entre phases", rapport.Header.InjectedVoltage);
            Assert.Equal("Tensions mesurées entre phases", rapport.Header.MeasuredVoltage);
            // Only the dd/dd/dd à hh:mm:ss shape is checked, as the capture holds no date.
            Assert.Matches(@"^\d{2}/\d{2}/\d{2} à \d{2}:\d{2}:\d{2}$", rapport.Header.CreationDate);
        }

        [Theory]
        [InlineData("entre phases", "entre phases", 1d)]
        [InlineData("entre phases", "entre neutre et phases", 1d / 1.7320508075688772)]
        [InlineData("entre neutre et phases", "entre phases", 1.7320508075688772)]
        public void ComputesRatioPerTapAndPhase(string injected, string measured, double factor)
        {
            Rapport rapport = Parse(Cycle(injected, measured));

            Assert.Equal(3, rapport.Ratio.Entries.Count);
            // U1/U2 per row: 21000/400 = 52.5, 20000/400 = 50, tap 2 phase 3 gives 20000/500 = 40,
            // and 19000/400 = 47.5. The factor divides by √3 when only the measured voltage is
            // phase-to-neutral, and multiplies by √3 when only the injected one is.
            double[,] expected = { { 52.5, 52.5, 52.5 }, { 50, 50, 40 }, { 47.5, 47.5, 47.5 } };
            for (int tap = 0; tap < 3; tap++)
            {
                for (int phase = 0; phase < 3; phase++)
                {
                    // Precision is 9 decimal places, because the √3 factors are not exact.
                    Assert.Equal(expected[tap, phase] * factor, (double)rapport.Ratio.Entries[tap][phase], 9);
                }
            }
        }

        [Fact]
        public void ReadsNoLoadMeasuresOfMiddleTap()
        {
            Rapport rapport = Parse(Cycle());

            // 50.0 is the mean of tap 2's F readings 50.1, 49.9 and 50.0.
            Assert.Equal(50.0m, rapport.Frequency);
            Assert.Equal(2, rapport.MiddlePosition);
            Assert.Equal(new[] { 0.52, 0.48, 0.50 }, rapport.Current.EmptyCurrent);
            // Les angles négatifs sont ramenés dans [0, 360).
            Assert.Equal(270d, rapport.Current.Angles[0], 9);
            // Angles come from tap 2's X and Y: (0, -1) gives -90, which wraps to 270; (1, 1)
            // gives 45; (-1, 0) gives 180.
            Assert.Equal(45d, rapport.Current.Angles[1], 9);
            Assert.Equal(180d, rapport.Current.Angles[2], 9);
        }

        [Fact]
        public void AveragesShortCircuitReadingsAndSplitsDirections()
        {
            Rapport rapport = Parse(Cycle());

            Assert.Equal(2, rapport.Current.ShuntEntries.Count);
            // Moyenne des deux courants de chaque phase, puis la première tension de la prise.
            Assert.Equal(new[] { 10.2m, 11.2m, 12.2m, 400.0m }, rapport.Current.ShuntEntries[0]);
            // Tap 2: (9.0+9.2)/2 = 9.1, (9.5+9.7)/2 = 9.6, (10.0+10.2)/2 = 10.1, then 398.0.
            Assert.Equal(new[] { 9.1m, 9.6m, 10.1m, 398.0m }, rapport.Current.ShuntEntries[1]);

            // [phase, prise, U/I/W] : la première lecture descend, la seconde monte.
            Assert.Equal(new[] { 400d, 10.0, 9.6 }, Slice(rapport.Current.Descending, 0, 0));
            Assert.Equal(new[] { 402d, 10.4, 9.2 }, Slice(rapport.Current.Ascending, 0, 0));
            // Indices [2, 1] are phase 3 of tap 2, so the descending pass holds U 398, I 10.0 and
            // W 9.0.
            Assert.Equal(new[] { 398d, 10.0, 9.0 }, Slice(rapport.Current.Descending, 2, 1));
            Assert.Equal(new[] { 399d, 10.2, 9.2 }, Slice(rapport.Current.Ascending, 2, 1));
        }

        private static double[] Slice(double[,,] values, int phase, int position)
        {
            return new[] { values[phase, position, 0], values[phase, position, 1], values[phase, position, 2] };
        }
    }
}
