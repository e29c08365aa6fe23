/*
 * Exercises MeasurementSet and the SNR helpers built on it, using sets made by Wire.Set from a
 * tag, an epoch and per-SV blocks from Wire.Sv. In each block triple, the first number selects L1
 * (0) or L2 (1) and the second selects the signal. The third is the SNR in tenths, so 450 reads
 * back as 45. The tests cover receiver comparison, counts, CSV and text output, the elevation and
 * SNR filters, SNRList predicates, and SNR totals and averages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Brimeto.LORVAREL.GNSS;
using Xunit;

namespace MiniMe.Tests
{
    public class MeasurementSetTests
    {
        [Fact]
        public void SNRComparisonTakesBothReceiversCompareSignals()
        {
            // The two sets list GPS 5 and GLONASS 2 in opposite orders, so entries are paired by
            // system and SVID, not by position.
            MeasurementSet reference = Wire.Set("ref", 100,
                Wire.Sv(GNSS.System.GPS, 5, 30, new[] { 0, 0, 450 }, new[] { 1, 5, 420 }, new[] { 1, 2, 400 }),
                Wire.Sv(GNSS.System.GLONASS, 2, 60, new[] { 0, 0, 440 }, new[] { 1, 0, 390 }));
            MeasurementSet test = Wire.Set("test", 100,
                Wire.Sv(GNSS.System.GLONASS, 2, 61, new[] { 0, 0, 410 }, new[] { 1, 0, 370 }),
                Wire.Sv(GNSS.System.GPS, 5, 31, new[] { 0, 0, 430 }, new[] { 1, 2, 380 }));

            List<SNRCompare> compared = new List<SNRCompare>();
            MeasurementSetCompareData data = reference.Compare(test);
            // Each call appends the entries of one system, and the four numbers come back
            // unchanged as the plus and minus variances.
            data.SNRComparison(compared, GNSS.System.GPS, 1, 2, 3, 4);
            data.SNRComparison(compared, GNSS.System.GLONASS, 1, 2, 3, 4);

            Assert.Equal(2, compared.Count);
            SNRCompare gps = compared[0];
            Assert.Equal(5, gps.SVID);
            Assert.Equal(30, gps.Elevation);
            // Reference GPS 5 has L2 blocks 420 (signal 5) and 400 (signal 2), and its L2 reads
            // 40, so the signal-2 block is the one compared. The elevation is the reference's 30.
            Assert.Equal(new[] { 45.0f, 40.0f, 43.0f, 38.0f }, new[] { gps.ReferenceL1SNR, gps.ReferenceL2SNR, gps.TestL1SNR, gps.TestL2SNR });
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, new[] { gps.PlusL1SNRVariance, gps.MinusL1SNRVariance, gps.PlusL2SNRVariance, gps.MinusL2SNRVariance });
            SNRCompare glonass = compared[1];
            Assert.Equal(GNSS.System.GLONASS, glonass.System);
            Assert.Equal(new[] { 44.0f, 39.0f, 41.0f, 37.0f }, new[] { glonass.ReferenceL1SNR, glonass.ReferenceL2SNR, glonass.TestL1SNR, glonass.TestL2SNR });
        }

        /// <summary>
        /// GPS 1 (elevation 10: L1 C/A 45, L2 E 40), GPS 32 (elevation 50: L1 C/A 30, L2 L2C 35),
        /// GLONASS 24 (elevation 30: L1 C/A 44, L2 C/A 39, L2 P 0).
        /// </summary>
        static MeasurementSet Sky()
        {
            return Wire.Set("sky", 300,
                Wire.Sv(GNSS.System.GPS, 1, 10, new[] { 0, 0, 450 }, new[] { 1, 2, 400 }),
                Wire.Sv(GNSS.System.GPS, 32, 50, new[] { 0, 0, 300 }, new[] { 1, 5, 350 }),
                Wire.Sv(GNSS.System.GLONASS, 24, 30, new[] { 0, 0, 440 }, new[] { 1, 0, 390 }, new[] { 1, 1, 0 }));
        }

        /// <summary>
        /// Prints SVID:SNR/SNR for each measurement in set order, showing exactly which blocks a
        /// filter left.
        /// </summary>
        static string Blocks(MeasurementSet ms)
        {
            return string.Join(" ", ms.Measurements.Select(m => m.SVID + ":" + string.Join("/", m.Blocks.Select(b => b.SNR))));
        }

        [Fact]
        public void SetGivesCountsCsvAndText()
        {
            MeasurementSet ms = Sky();
            Assert.Equal(2, ms.GPSCount);
            Assert.Equal(1, ms.GlonassCount);
            // There are two columns, L1 then L2, for GPS PRNs 1 to 32 and then GLONASS slots 1 to
            // 24, with an empty field between the systems; absent SVs give 0,0. GPS 32 gives 30,0
            // because its L2C block does not fill the L2 column.
            string gps = string.Concat(Enumerable.Range(1, 32).Select(i => i == 1 ? "45,40," : i == 32 ? "30,0," : "0,0,"));
            string glonass = string.Concat(Enumerable.Range(1, 24).Select(i => i == 24 ? "44,39," : "0,0,"));
            Assert.Equal(gps + "," + glonass, ms.CSVString());
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under a decimal-comma culture the output still uses a point, and 455 reads 45.5. The
            // culture is restored in finally.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.StartsWith("45.5,0,0,0,", Wire.Set("sky", 300, Wire.Sv(GNSS.System.GPS, 1, 10, new[] { 0, 0, 455 })).CSVString());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // Index 8 follows from the name, the epoch line, then one header plus one line per
            // block for GPS 1 and GPS 32.
            string[] lines = ms.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
            Assert.Equal(new[] { "sky", "Epoch 300: wn=2100 SVs=3", "GPS 1: ch=1 el=10 az=20", "L1 CA: SNR=45 pr=20000000 ph=2 cs=0 dp=3" }, lines.Take(4));
            Assert.Equal("GLONASS 24: ch=1 el=30 az=20", lines[8]);
        }

        [Fact]
        public void FiltersRemoveWhatTheyNameOnly()
        {
            // Filters change the set in place, so each one gets a fresh Sky().
            Func<Action<MeasurementSet>, string> filtered = filter =>
            {
                MeasurementSet ms = Sky();
                filter(ms);
                return Blocks(ms);
            };
            // Bounds are inclusive, and only the named blocks go. Elevation 30 keeps GLONASS 24
            // and drops GPS 1. L1 minimum 44 keeps 44 and drops 30. L2 minimum 39 drops 35 and 0.
            // L1 maximum 44 drops 45. L2 maximum 35 drops 40 and 39 but keeps 35 and 0.
            Assert.Equal("32:30/35 24:44/39/0", filtered(ms => ms.ElevationFilter(30)));
            Assert.Equal("1:45/40 32:35 24:44/39/0", filtered(ms => ms.L1SNRMinFilter(44)));
            Assert.Equal("1:45/40 32:30 24:44/39", filtered(ms => ms.L2SNRMinFilter(39)));
            Assert.Equal("1:40 32:30/35 24:44/39/0", filtered(ms => ms.L1SNRMaxFilter(44)));
            Assert.Equal("1:45 32:30/35 24:44/0", filtered(ms => ms.L2SNRMaxFilter(35)));
        }

        [Fact]
        public void CompareMatchesBySystemAndSVAndShowsWhatIsMissing()
        {
            // GPS 7 is only in the reference set, GLONASS 9 is only in the test set, and GPS 5's
            // L2 block is only in the reference.
            MeasurementSet reference = Wire.Set("ref", 100,
                Wire.Sv(GNSS.System.GPS, 5, 30, new[] { 0, 0, 450 }, new[] { 1, 2, 400 }),
                Wire.Sv(GNSS.System.GPS, 7, 30, new[] { 0, 0, 410 }),
                Wire.Sv(GNSS.System.GLONASS, 2, 60, new[] { 0, 0, 440 }));
            MeasurementSet test = Wire.Set("test", 100,
                Wire.Sv(GNSS.System.GLONASS, 9, 20, new[] { 0, 0, 300 }),
                Wire.Sv(GNSS.System.GLONASS, 2, 61, new[] { 0, 0, 420 }),
                Wire.Sv(GNSS.System.GPS, 5, 31, new[] { 0, 0, 430 }));

            MeasurementSetCompareData data = reference.Compare(test);
            Assert.Equal(1, data.MatchedGPSCount);
            Assert.Equal(1, data.MatchedGlonassCount);
            Assert.Equal(100.0, data.Epoch);

            // Runs of spaces are collapsed, so the assert does not depend on column spacing.
            string[] lines = data.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => System.Text.RegularExpressions.Regex.Replace(l.Trim(), " +", " ")).ToArray();
            Assert.Equal(new[]
            {
                "Epoch 100: ref (3) <> test (3)",
                "GPS 5: ch=1 el=30 az=20 <> ch=1 el=31 az=20",
                "L1 CA: SNR=45 pr=20000000 <> SNR=43 pr=20000000",
                "L2 E: SNR=40 pr=20000002 <> ***MISSING***",
                "GPS 7: ch=1 el=30 az=20 <> ***MISSING***",
                "GLONASS 2: ch=1 el=60 az=20 <> ch=1 el=61 az=20",
                "L1 CA: SNR=44 pr=20000000 <> SNR=42 pr=20000000",
                "GLONASS 9: ***MISSING*** <> ch=1 el=20 az=20",
            }, lines);
        }

        [Fact]
        public void SNRListPicksWhatEachPredicateNames()
        {
            // Seven blocks give six entries; GPS 3's L2 block with signal 0 and SNR 0 is the one
            // that no predicate returns.
            SNRList list = new SNRList(Wire.Set("snr", 5,
                Wire.Sv(GNSS.System.GPS, 3, 40, new[] { 0, 0, 400 }, new[] { 1, 2, 300 }, new[] { 1, 5, 350 }, new[] { 1, 0, 0 }),
                Wire.Sv(GNSS.System.GLONASS, 2, 10, new[] { 0, 0, 450 }, new[] { 1, 0, 380 }, new[] { 1, 1, 330 })));
            Func<Predicate<SNRItem>, string> pick = p => string.Join(" ", list.FindAll(p).Select(i => i.System + "" + i.PRN + i.Frequency + i.Signal));

            Assert.Equal(6, list.Count);
            Assert.Equal("GPS3L1CA", pick(list.GPSL1));
            Assert.Equal("GPS3L2E GPS3L2L2C_CM_CL", pick(list.GPSL2));
            Assert.Equal("GLONASS2L1CA", pick(list.GlonassL1));
            Assert.Equal("GLONASS2L2CA GLONASS2L2P", pick(list.GlonassL2));
            Assert.Equal("GPS3L2L2C_CM_CL", pick(list.GPSL2NotE));
            Assert.Equal("GPS3L2E", pick(list.GPSL2NotC));
            Assert.Equal("GLONASS2L2P", pick(list.GlonassL2NotC));
            Assert.Equal("GLONASS2L2CA", pick(list.GlonassL2NotP));
            // GPS 3, at exactly 40, counts as above the minimum elevation, not below it.
            Assert.Equal("GPS3L1CA GPS3L2E GPS3L2L2C_CM_CL", pick(list.AboveMinimumElevation(40)));
            Assert.Equal("GLONASS2L1CA GLONASS2L2CA GLONASS2L2P", pick(list.BelowMinimumElevation(40)));
            // The picks fit the bounds as L1 41 to 44 and L2 34 to 38, both inclusive. L1 40 and
            // 45 fall outside, L2C 35 and L2 CA 38 fall inside, and L2 E 30 and L2 P 33 fall
            // outside. SNRFilterOut returns exactly the rest.
            Assert.Equal("GPS3L2L2C_CM_CL GLONASS2L2CA", pick(list.SNRFilterIn(41, 44, 34, 38)));
            Assert.Equal("GPS3L1CA GPS3L2E GLONASS2L1CA GLONASS2L2P", pick(list.SNRFilterOut(41, 44, 34, 38)));

            // matched drops L2 E 30 and L2 P 33, so each Matched predicate returns only the
            // entries of its band that also appear in matched.
            SNRList matched = new SNRList(list.FindAll(p => p.SNR > 34));
            Assert.Equal("GPS3L1CA", pick(list.GPSL1Matched(matched)));
            Assert.Equal("GPS3L2L2C_CM_CL", pick(list.GPSL2Matched(matched)));
            Assert.Equal("GLONASS2L1CA", pick(list.GlonassL1Matched(matched)));
            Assert.Equal("GLONASS2L2CA", pick(list.GlonassL2Matched(matched)));
        }

        [Fact]
        public void SNRTotalsAveragesAndLists()
        {
            MeasurementSet ms = Wire.Set("snr", 5,
                Wire.Sv(GNSS.System.GPS, 9, 40, new[] { 0, 0, 400 }, new[] { 1, 2, 300 }),
                Wire.Sv(GNSS.System.GPS, 3, 40, new[] { 0, 0, 300 }, new[] { 1, 5, 350 }),
                Wire.Sv(GNSS.System.GLONASS, 9, 10, new[] { 0, 0, 450 }, new[] { 1, 0, 380 }));
            SNRList list = new SNRList(ms);
            SNRList l1 = new SNRList(list.FindAll(list.GPSL1));

            Assert.Equal(70f, l1.SNRTotal);
            // 37.4036 is not the mean of 35 but the power average: 10·log10((10^4 + 10^3) / 2) =
            // 10·log10(5500).
            Assert.Equal(37.4036f, l1.SNRAverage, 3);
            // PRNs come out sorted and listed once, so GPS 9 and GLONASS 9 give a single 9.
            Assert.Equal(new byte[] { 3, 9 }, new PRNList(list));
            Assert.Equal("GPS 9 L1 CA 40 40\r\nGPS 3 L1 CA 30 40\r\n", l1.ToString().Replace(Environment.NewLine, "\r\n"));

            SNRTotaller totals = new SNRTotaller(ms);
            // The GPS L2 total takes only GPS 9's signal-2 block at 30; GPS 3's signal-5 block at
            // 35 is not counted.
            Assert.Equal(new[] { 70f, 30f, 45f, 38f }, new[] { totals.GPS_L1_CA_SNRTotal, totals.GPS_L2_ECC_SNRTotal, totals.Glonass_L1_CA_SNRTotal, totals.Glonass_L2_CA_SNRTotal });
            Assert.Equal(new[] { 2, 1, 1, 1 }, new[] { totals.GPS_L1_CA_SNRCount, totals.GPS_L2_ECC_SNRCount, totals.Glonass_L1_CA_SNRCount, totals.Glonass_L2_CA_SNRCount });

            string text = new MatchedSNRList(5, l1, new SNRList(list.FindAll(list.GlonassL1))).ToString().Replace(Environment.NewLine, "\r\n");
            Assert.Equal("Epoch 5\r\nReference:\r\nGPS 9 L1 CA 40 40\r\nGPS 3 L1 CA 30 40\r\n\r\nTest:\r\nGLONASS 9 L1 CA 45 10\r\n", text);
        }
    }
}
