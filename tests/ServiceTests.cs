/*
 * Runs the service's HTTP actions end to end against one running instance. ServiceFixture prepares
 * a pending updater copy, moves the current directory away from the bin folder, starts the app
 * once and stops it after the last test. ServiceCollection shares that fixture with every class in
 * the "Service" collection. Each test class instance gets fresh shop and parent ids, so tests
 * don't see each other's fingerprints.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolriRio.Service;
using Xunit;
using static SolriRio.Tests.Helpers;

namespace SolriRio.Tests
{
    /// <summary>
    /// The service started once, as Topshelf starts it under the service control manager: from
    /// another current directory, with a copy of SolriRio.Update.dll pending in the bin folder's
    /// FingersUpdateFiles.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The bin folder with exactly one trailing slash, used as the base of every path below.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

        private readonly FingerprintsApp app = new FingerprintsApp();

        /// <summary>
        /// Empties FingersUpdateFiles and removes any .old copy left from a previous run, so the
        /// start test's assertions reflect this start only.
        /// </summary>
        public ServiceFixture()
        {
            if (Directory.Exists(Dir + "FingersUpdateFiles"))
            {
                Directory.Delete(Dir + "FingersUpdateFiles", true);
            }
            Directory.CreateDirectory(Dir + "FingersUpdateFiles");
            File.Delete(Dir + "SolriRio.Update.dll.old");
            File.Copy(Dir + "SolriRio.Update.dll", Dir + "FingersUpdateFiles/SolriRio.Update.dll");
            // A different current directory means the service must resolve its files from its own
            // base folder, not from relative paths.
            Environment.CurrentDirectory = Path.GetTempPath();
            app.Start();
        }

        public void Dispose()
        {
            app.Stop();
        }
    }

    /// <summary>
    /// Binds ServiceFixture to the "Service" collection, so one instance is created and shared by
    /// all tests in it.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    [Collection("Service")]
    public class ServiceTests
    {
        private readonly string shop = NewId(), parent = NewId();

        private void Sync(string memberId, string template, bool isUpdate = false, int version = 1)
        {
            Post("SyncLocalMember", new { ShopId = shop, ParentShopId = parent, MemberId = memberId.ToUpper(), FPId = "fp-" + memberId, FPStr = template, FPVersion = version, IsUpdate = isUpdate });
        }

        [Fact]
        public void Start_InstallsThePendingUpdater_KeepingTheOldCopy()
        {
            // Start must have moved the pending copy out of FingersUpdateFiles and kept the
            // previously installed updater as SolriRio.Update.dll.old.
            Assert.False(File.Exists(ServiceFixture.Dir + "FingersUpdateFiles/SolriRio.Update.dll"));
            Assert.True(File.Exists(ServiceFixture.Dir + "SolriRio.Update.dll.old"));
        }

        [Fact]
        public void SyncLocalMember_AddsThenUpdates_InTheDatabaseAndTheReader()
        {
            string id = NewId(), first = NewTemplate(), second = NewTemplate();
            Sync(id, first);
            Assert.Equal(new[] { first }, Fingerprints(id));
            Sync(id, second, true, 2);
            Assert.Equal(new[] { second }, Fingerprints(id));
            Place(second);
            // Only the second template should match, so Verify identifying the person shows the
            // reader was updated as well as the database.
            Assert.Equal(id, (string)Get("Verify")["PersonId"]);
        }

        [Fact]
        public void DeleteMember_LeavesOnlyTheOthersInQueryFingerPrint()
        {
            string deleted = NewId(), kept = NewId();
            Sync(deleted, NewTemplate());
            Sync(kept, NewTemplate());
            // Ids are sent upper-cased, the same as the MemberId that Sync stores.
            Post("DeleteMember", new { Ids = new[] { deleted.ToUpper() } });
            Assert.Empty(Fingerprints(deleted));
            Assert.Single(Fingerprints(kept));
        }

        [Fact]
        public void DeleteMemberCode_RemovesTheFingerprintFromTheDatabaseAndTheReader()
        {
            string id = NewId(), template = NewTemplate();
            Sync(id, template);
            Post("DeleteMemberCode", new { MemberId = id, FPId = "fp-" + id });
            Assert.Empty(Fingerprints(id));
            Place(template);
            var answer = Get("Verify");
            Assert.Null((string)answer["PersonId"]);
            // The person is gone, but Verify is expected to still report a nonzero score.
            Assert.NotEqual(0, (int)answer["Score"]);
        }

        [Fact]
        public void EmployeeFingerprints_InsertModifyDeleteOneDeleteAll()
        {
            string id = NewId(), first = NewTemplate(), second = NewTemplate(), third = NewTemplate();
            Assert.Equal(0, (int)Get("OpenDevice?shopId=" + shop + "&parentId=" + parent + "&fpModel=1"));
            Post("InsertEmployee", new { EmployeeId = id, ShopId = shop, ParentId = parent, Fingerprint = first, FPId = "fp1" });
            Post("InsertEmployee", new { EmployeeId = id, ShopId = shop, ParentId = parent, Fingerprint = second, FPId = "fp2" });
            // OldCode picks which of the person's two templates to replace, here the first one.
            Post("ModifyEmployee", new { EmployeeId = id, OldCode = first, Fingerprint = third });
            Place(third);
            Assert.Equal(id, (string)Get("Verify")["PersonId"]);
            Post("DeleteEmpCode", new { EmployeeId = id, ShopId = shop, Fingerprint = second, CommonStatus = 1 });
            // A second argument of 1 queries employee fingerprints, so the remaining template
            // appears there and not among members.
            Assert.Equal(new[] { third }, Fingerprints(id, 1));
            Assert.Empty(Fingerprints(id));
            Post("DeleteEmployee", new { Ids = new[] { id }, CommonStatus = 1 });
            Assert.Empty(Fingerprints(id, 1));
        }

        [Fact]
        public void OpenDevice_LoadsTheShopsActiveTemplates_ThenVerifyIdentifies()
        {
            string id = NewId(), template = NewTemplate();
            Sync(id, template);
            Assert.Equal(0, (int)JToken.Parse(Post("InitDevice", null)));
            // Opening for an unrelated shop loads none of this test's templates, so Verify below
            // finds no person.
            Assert.Equal(0, (int)Get("OpenDevice?shopId=" + NewId() + "&parentId=" + NewId()));
            Place(template);
            Assert.Null((string)Get("Verify")["PersonId"]);
            // The shop id is upper-cased here, so the assertions expect the device to load the
            // shop regardless of case.
            Assert.Equal(0, (int)Get("OpenDevice?shopId=" + shop.ToUpper() + "&parentId=" + parent));
            Place(template);
            var answer = Get("Verify");
            Assert.Equal(id, (string)answer["PersonId"]);
            Assert.Equal("fp-" + id, (string)answer["FPServiceId"]);
            Assert.Equal(0, (int)JToken.Parse(Post("CloseDevice", null)));
        }

        [Fact]
        public void GetFingerprint_ReturnsANewFingersTemplate_OrTheRegisteredPerson()
        {
            string id = NewId(), registered = NewTemplate(), fresh = NewTemplate();
            Sync(id, registered);
            Place(fresh);
            // A template that matches no one comes back as a new template. A registered one comes
            // back as its person.
            Assert.Equal(fresh, (string)Get("GetFingerprint?isNewBegin=true")["StrFPTemplate"]);
            Place(registered);
            Assert.Equal(id, (string)Get("GetFingerprint?isNewBegin=true")["PersonId"]);
        }

        [Fact]
        public void StopGet_EndsAWaitingGetFingerprint()
        {
            var waiting = Task.Run(() => Get("GetFingerprint?isNewBegin=true"));
            // StopGet is posted again on each pass, since it may arrive before the GetFingerprint
            // request has started waiting. Each pass waits 200 ms for the request to end.
            Until(() =>
            {
                Post("StopGet", null);
                return waiting.Wait(200);
            });
            Assert.Null((string)waiting.Result["StrFPTemplate"]);
        }

        [Fact]
        public void Match_ScoresTwoTemplates_AndMistakesAreAnswered()
        {
            Assert.Equal(75, (int)Get("Match?strTemp1=abcd&strTemp2=abce"));
            // An empty template gets an error text instead of a score, and RefreshMember with
            // empty shop ids answers with an error text too.
            Assert.Equal("指纹不能为空", (string)Get("Match?strTemp1=&strTemp2=abce"));
            Assert.Equal("店铺Id不能为空", (string)JToken.Parse(Post("RefreshMember", new { CId = "", PId = "" })));
        }
    }
}
