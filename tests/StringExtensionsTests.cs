/*
 * Tests for SplitInParts cover a shorter final chunk and deferred argument checking.
 */
using System;
using System.Linq;
using AppUI.Utilities;
using Xunit;

namespace AppUI.Tests
{
    public class StringExtensionsTests
    {
        [Fact]
        public void SplitInParts_LastPartIsShorter()
        {
            Assert.Equal(new[] { "ab", "cd", "e" }, "abcde".SplitInParts(2));
        }

        [Fact]
        public void SplitInParts_ZeroLength_ThrowsOnlyWhenEnumerated()
        {
            // No exception is thrown here, because the length check runs only once the sequence is
            // enumerated.
            var parts = "abc".SplitInParts(0);

            Assert.Throws<ArgumentException>(() => parts.ToList());
        }
    }
}
