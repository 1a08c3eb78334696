/*
 * Tests the cloud refresh of member and employee fingerprints. A static constructor starts a local
 * cloud server once, and it answers from a shared JSON records file that each test overwrites
 * before it posts a refresh request to the running service. Records with FPMode 1 are the ones the
 * tests expect to arrive as employees, and the others as members. The shared "Service" collection
 * keeps these tests from running in parallel with each other or with ServiceTests, so one test's
 * records file is not overwritten during another test.
 */
using System.IO;
using Newtonsoft.Json;
using Xunit;
using static SolriRio.Tests.Helpers;

namespace SolriRio.Tests
{
    /// <summary>
    /// RefreshMember, RefreshEmployee and the sender against the cloud stand-in on a loopback port.
    /// </summary>
    [Collection("Service")]
    public class RefreshTests
    {
        private const string Cloud = "http://127.0.0.1:27931/";

        /// <summary>
        /// One temp file for the whole class, so only the serial test order keeps tests from
        /// overwriting each other's records.
        /// </summary>
        private static readonly string RecordsFile = Path.GetTempFileName();

        static RefreshTests()
        {
            CloudServer.Program.Start(Cloud, RecordsFile);
        }

        private readonly string shop = NewId(), parent = NewId();

        /// <summary>
        /// Every call replaces the whole file, so the server sees only the records passed in this
        /// call.
        /// </summary>
        private void Records(params object[] records)
        {
            File.WriteAllText(RecordsFile, JsonConvert.SerializeObject(records));
        }

        private object Record(string memberId, string template, int version, int fpMode = 0)
        {
            // MemberId is upper-cased while FPId keeps the original casing. FPMode 0 marks a
            // member and 1 an employee.
            return new { ShopId = shop, ParentShopId = parent, MemberId = memberId.ToUpper(), FPId = "fp-" + memberId, FPStr = template, FPVersion = version, CommonStatus = 0, FPMode = fpMode };
        }

        private void Refresh(string action)
        {
            // Posts with RefreshUrl set to the local server, so the service fetches from the
            // records file above.
            Post(action, new { CId = shop, PId = parent, RefreshUrl = Cloud });
        }

        [Fact]
        public void RefreshMember_AddsTheShopsMembers_ThenFetchesOnlyNewerVersions()
        {
            string member = NewId(), older = NewId(), employee = NewId(), first = NewTemplate(), second = NewTemplate();
            Records(Record(member, first, 1), Record(employee, NewTemplate(), 1, 1));
            Refresh("RefreshMember");
            Assert.Equal(new[] { first }, Fingerprints(member));
            Assert.Empty(Fingerprints(employee, 1));
            // The first refresh already fetched version 1, so the new member's version 1 record is
            // expected to be skipped while version 2 replaces the existing template.
            Records(Record(member, second, 2), Record(older, NewTemplate(), 1));
            Refresh("RefreshMember");
            Assert.Equal(new[] { second }, Fingerprints(member));
            Assert.Empty(Fingerprints(older));
        }

        [Fact]
        public void RefreshEmployee_AddsTheShopsEmployeesOnce()
        {
            string employee = NewId(), template = NewTemplate();
            Records(Record(employee, template, 1, 1));
            Refresh("RefreshEmployee");
            // A second refresh with the same record must not add a duplicate template.
            Refresh("RefreshEmployee");
            Assert.Equal(new[] { template }, Fingerprints(employee, 1));
        }

        [Fact]
        public void Sender_RefreshesARecordedShopOnItsOwn()
        {
            string member = NewId(), template = NewTemplate();
            Records(Record(NewId(), NewTemplate(), 1, 1));
            // This refresh gives the service a shop to refresh later. The test then only rewrites
            // the records and waits, with a limit of 30, for the member to show up without any
            // further request.
            Refresh("RefreshEmployee");
            Records(Record(member, template, 1));
            Until(() => Fingerprints(member).Length == 1, 30);
        }
    }
}
