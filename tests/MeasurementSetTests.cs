using System.Collections.Generic;
using Brimeto.LORVAREL.GNSS;
using Xunit;

namespace MiniMe.Tests
{
    public class MeasurementSetTests
    {
        [Fact]
        public void SNRComparisonTakesBothReceiversCompareSignals()
        {
            MeasurementSet reference = Wire.Set("ref", 100,
                Wire.Sv(GNSS.System.GPS, 5, 30, new[] { 0, 0, 450 }, new[] { 1, 5, 420 }, new[] { 1, 2, 400 }),
                Wire.Sv(GNSS.System.GLONASS, 2, 60, new[] { 0, 0, 440 }, new[] { 1, 0, 390 }));
            MeasurementSet test = Wire.Set("test", 100,
                Wire.Sv(GNSS.System.GLONASS, 2, 61, new[] { 0, 0, 410 }, new[] { 1, 0, 370 }),
                Wire.Sv(GNSS.System.GPS, 5, 31, new[] { 0, 0, 430 }, new[] { 1, 2, 380 }));

            List<SNRCompare> compared = new List<SNRCompare>();
            MeasurementSetCompareData data = reference.Compare(test);
            data.SNRComparison(compared, GNSS.System.GPS, 1, 2, 3, 4);
            data.SNRComparison(compared, GNSS.System.GLONASS, 1, 2, 3, 4);

            Assert.Equal(2, compared.Count);
            SNRCompare gps = compared[0];
            Assert.Equal(5, gps.SVID);
            Assert.Equal(30, gps.Elevation);
            Assert.Equal(new[] { 45.0f, 40.0f, 43.0f, 38.0f }, new[] { gps.ReferenceL1SNR, gps.ReferenceL2SNR, gps.TestL1SNR, gps.TestL2SNR });
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, new[] { gps.PlusL1SNRVariance, gps.MinusL1SNRVariance, gps.PlusL2SNRVariance, gps.MinusL2SNRVariance });
            SNRCompare glonass = compared[1];
            Assert.Equal(GNSS.System.GLONASS, glonass.System);
            Assert.Equal(new[] { 44.0f, 39.0f, 41.0f, 37.0f }, new[] { glonass.ReferenceL1SNR, glonass.ReferenceL2SNR, glonass.TestL1SNR, glonass.TestL2SNR });
        }
    }
}
