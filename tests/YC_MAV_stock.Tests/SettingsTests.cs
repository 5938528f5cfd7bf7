/*
 * Exercises the ServiceConfig.ini settings helpers: WriterValue stores under the server section,
 * and ReadValue returns the latest value, or an empty string for a key never written.
 */
using Xunit;
using YC_MAV_stock.controller;

namespace YC_MAV_stock.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void WriterValueSavesIntoServerSectionAndReadValueReadsItBack()
        {
            baseCls.WriterValue("user", "sa");
            baseCls.WriterValue("password", "secret");
            // Overwriting user checks that the later write replaces the earlier one and leaves
            // password untouched.
            baseCls.WriterValue("user", "admin");
            Assert.Equal("admin", baseCls.ReadValue("server", "user"));
            Assert.Equal("secret", baseCls.ReadValue("server", "password"));
        }

        [Fact]
        public void KeyNeverWrittenReadsEmpty()
        {
            Assert.Equal("", baseCls.ReadValue("server", "never_written"));
        }
    }
}
