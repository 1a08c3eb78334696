using System.Collections.Generic;
using SolriRio.Common;
using SolriRio.Common.Models;
using Xunit;
using static SolriRio.Tests.Helpers;

namespace SolriRio.Tests
{
    public class FingerprintsHandleTests
    {
        private readonly FingerprintsHandle handle = new FingerprintsHandle();

        [Fact]
        public void Identify_TakesTheBestScoreAtOrAboveTheThreshold_RetryingErrorTimes()
        {
            handle.AddDatasToRam(new List<FPComparison> { new FPComparison { FPId = 901, StrFPTemplate = "AAAAAAAAAA" } });
            handle.DBAdd(902, "AAAAAAAABB");
            var found = new FPComparison();
            // Against 901 nine of ten places match, giving 90; against 902 eight match, giving 80;
            // the higher score, 901 at 90, wins.
            Place("AAAAAAAAAC");
            Assert.Equal(0, handle.DBIdentify(found, 0));
            Assert.Equal(901, found.FPId);
            Assert.Equal(90, found.Score);
            // Seven of ten places match against either template, giving 70, below 80, and
            // errorTimes 0 allows no second read.
            Place("AAAAAAACCC");
            Assert.NotEqual(0, handle.DBIdentify(new FPComparison(), 0));
            // The random 32-character template fails; the retry scores 80 against 901 and 90
            // against 902.
            Place(NewTemplate(), "AAAAAAAACB");
            Assert.Equal(0, handle.DBIdentify(found, 1));
            Assert.Equal(902, found.FPId);
            handle.DBDelOne(901);
            handle.DBDelOne(902);
        }

        [Fact]
        public void Registration_TakesTimesPressesOfTheSameFinger()
        {
            string finger = NewTemplate();
            // The second press keeps 30 of 32 places, giving 93, which is at or above 80.
            Place(finger, finger.Substring(0, 30) + "xx");
            Assert.Equal(0, handle.Registration(true, 2));
            Assert.Equal(finger, FingerprintsHandle.fp.StrFPTemplate);
            Place(NewTemplate(), NewTemplate());
            Assert.NotEqual(0, handle.Registration(true, 2));
        }
    }
}
