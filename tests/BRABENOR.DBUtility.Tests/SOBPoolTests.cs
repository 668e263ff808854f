/*
 * Checks that an SOB passes its connection string to its DbHelperSQL, both when built and when
 * changed later, and that SOBPool finds, replaces and removes entries by SobName, allowing two
 * entries with the same name.
 */
using System.Collections.Generic;
using BRABENOR.DBUtility;
using Xunit;

namespace BRABENOR.DBUtility.Tests
{
    public class SOBPoolTests
    {
        [Fact]
        public void NewSOBHandsItsConnectionStringToItsHelper()
        {
            SOB sob = new SOB("main", "Data Source=127.0.0.1;Initial Catalog=a");
            Assert.Equal("Data Source=127.0.0.1;Initial Catalog=a", sob.DbHelperSQL.ConnectionString);
            // Setting ConnString updates the helper's ConnectionString too.
            sob.ConnString = "Data Source=127.0.0.1;Initial Catalog=b";
            Assert.Equal("Data Source=127.0.0.1;Initial Catalog=b", sob.DbHelperSQL.ConnectionString);
        }

        [Fact]
        public void PoolFindsModifiesAndRemovesByName()
        {
            SOBPool pool = new SOBPool();
            SOB a = new SOB("a", "A");
            pool.Add(a);
            pool.Add(new SOB("b", "B1"));
            // Two entries share the name b.
            pool.Add(new SOB("b", "B2"));
            pool.Add(new SOB("c", "C"));

            Assert.Same(a, pool["a"]);
            Assert.Same(a, pool[0]);
            // An unknown name gives null rather than an exception.
            Assert.Null(pool["x"]);
            Assert.True(pool.Contains("c"));
            Assert.True(pool.Contains(a));
            Assert.False(pool.Contains("x"));

            SOB replacement = new SOB("a", "A2");
            // Modify replaces the entry with the same name instead of adding one, so the count
            // stays 4.
            pool.Modify(replacement);
            Assert.Same(replacement, pool["a"]);
            Assert.Equal(4, pool.Count);

            // RemoveSOB removes both entries named b, leaving a and c in order.
            pool.RemoveSOB("b");
            List<string> names = new List<string>();
            foreach (SOB sob in pool)
            {
                names.Add(sob.SobName);
            }
            Assert.Equal(new[] { "a", "c" }, names);

            // Remove matches by name: a new SOB named c, with a null connection string, removes
            // the pooled one.
            pool.Remove(new SOB("c", null));
            Assert.Equal(1, pool.Count);
            pool.Clear();
            Assert.Equal(0, pool.Count);
        }
    }
}
