namespace Veldelor.Tests.Library
{
    using System.Linq;
    using Veldelor.Technology;
    using Xunit;

    public class MRUListTests
    {
        /// <summary>
        /// TabPanel keeps every page in an unbounded list and adds the same pages again and again,
        /// and a null while no page is selected.
        /// </summary>
        [Fact]
        public void TheMostRecentComesFirstOnceAndOnlyABoundDropsTheOldest()
        {
            var recent = new MRUList<string> { MaxLength = -1 };
            foreach (var item in Enumerable.Range(1, 20).Select(number => number.ToString()).Concat(new[] { "3", null, "3" }))
            {
                recent.Add(item);
            }
            Assert.Equal(20, recent.Count);
            Assert.Equal(new[] { "3", "20", "19" }, recent.Take(3));

            recent.Remove("20");
            recent.MaxLength = 2;
            Assert.Equal(new[] { "3", "19" }, recent);
        }
    }
}
