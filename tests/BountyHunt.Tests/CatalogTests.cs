/*
 * Checks that the built-in catalog text parses with no error messages into exactly seven targets.
 */
using System.Collections.Generic;
using BountyHunt.Core;
using Xunit;

namespace BountyHunt.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void DefaultCatalogHasSevenTargets()
        {
            var errors = new List<string>();
            var targets = BountyCatalog.Parse(BountyCatalog.Default, errors);
            Assert.Empty(errors);
            Assert.Equal(7, targets.Count);
        }
    }
}
