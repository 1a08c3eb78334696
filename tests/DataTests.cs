/*
 * Checks BaseService through WordBookService against the local database: the Id is set on add, an
 * entity loaded in one call can be updated in a later one, and a captured list's Contains works in
 * a predicate.
 */
using System.Collections.Generic;
using System.Linq;
using SolriRio.Data;
using SolriRio.Data.BLL;
using Xunit;
using static SolriRio.Tests.Helpers;

namespace SolriRio.Tests
{
    public class DataTests
    {
        [Fact]
        public void Services_AddSetsId_UpdateThroughALaterCall_LoadWithAListContains()
        {
            var words = new WordBookService();
            var word = new WordBook { FPKey = NewId(), FPValue = "one" };
            words.AddEntity(word);
            Assert.NotEqual(0, word.Id);
            var later = words.LoadEntity(c => c.Id == word.Id).Single();
            later.FPValue = "two";
            words.UpdateEntity(later);
            // The second key is a fresh GUID, so only the added row can match.
            var keys = new List<string> { word.FPKey, NewId() };
            Assert.Equal("two", words.LoadEntity(c => keys.Contains(c.FPKey)).Single().FPValue);
        }
    }
}
