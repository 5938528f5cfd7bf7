/*
 * Checks that baseCls.write_log appends to one file per day: two calls with GUID-tagged text must
 * both appear in that file. The assembly attribute turns off parallel runs, so tests that share
 * baseCls statics never overlap.
 */
using System;
using System.IO;
using Xunit;
using YC_MAV_stock.controller;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YC_MAV_stock.Tests
{
    public class LogTests
    {
        [Fact]
        public void WriteLogAppendsToTodaysFile()
        {
            // The same path as write_log builds, with "log\\" mapped onto a folder by MONO_IOMAP=all.
            string file = baseCls.currentdir + "log/" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            // The GUIDs keep text written by earlier runs into the same day's file from satisfying
            // the asserts.
            string first = "first " + Guid.NewGuid();
            string second = "second " + Guid.NewGuid();
            baseCls.write_log(first);
            baseCls.write_log(second);
            string text = File.ReadAllText(file);
            Assert.Contains(first, text);
            Assert.Contains(second, text);
        }
    }
}
