/*
 * Checks that HistoryStore keeps finished runs through a save and a load, keeps only the newest
 * ones in order, and drops bad stored entries without losing the good ones. It also checks that
 * Json.Parse rejects malformed text with a FormatException. The history tests share one file, so
 * they sit in one collection that xUnit runs one test at a time, and each test first writes or
 * removes that file itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using LanmeLio.CoolCheck;
using LanmeLio.Kit;
using Xunit;

namespace CoolCheck.Tests
{
    [Collection("history")]
    public class HistoryTests
    {
        public HistoryTests()
        {
            // TestSupport points LocalApplicationData at the tests' own folder before the history is used.
            RuntimeHelpers.RunClassConstructor(typeof(TestSupport).TypeHandle);
        }

        static HistoryEntry Entry(DateTime when, int score)
        {
            // The trimming test gets PeakTemp 88.46 back as 88.5, so the stored value is rounded
            // to one decimal.
            return new HistoryEntry { When = when, Seconds = 180, Score = score, Verdict = Verdict.Warm, HasTemp = true, Drop = 3.1, PeakTemp = 88.46, Plan = "Balanced", StoppedBy = "time" };
        }

        static string Write(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryStore.FilePath));
            File.WriteAllText(HistoryStore.FilePath, text);
            return HistoryStore.FilePath;
        }

        [Fact]
        public void AFinishedRunComesBackAfterARestart()
        {
            // Write creates the folder and the file is then deleted, so the save starts with no
            // earlier history.
            File.Delete(Write(""));
            TestResult r = Analyzer.Analyze(TestSupport.Run(120, t => 100, null));
            DateTime when = new DateTime(2026, 3, 1, 20, 15, 7, DateTimeKind.Local);
            r.When = when;
            Assert.True(HistoryStore.Save(new List<HistoryEntry> { HistoryEntry.From(r) }));

            HistoryEntry back = HistoryStore.Load().Single();
            Assert.Equal(when, back.When);
            Assert.Equal(120, back.Seconds);
            Assert.Equal(r.Score, back.Score);
            Assert.Equal(r.Verdict, back.Verdict);
            Assert.False(back.HasTemp);
            // The run carries no temperature, so HasTemp comes back false and PeakTemp comes back
            // as NaN rather than zero.
            Assert.True(double.IsNaN(back.PeakTemp));
            Assert.Equal("time", back.StoppedBy);
        }

        [Fact]
        public void KeepsTheTwentyNewestNewestFirst()
        {
            DateTime start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Local);
            // Scores 50 to 74 fall on successive days. The twenty newest keep scores 74 down to
            // 55, and the five oldest, 50 to 54, are gone.
            var many = Enumerable.Range(0, 25).Select(i => Entry(start.AddDays(i), 50 + i)).ToList();
            HistoryStore.Save(many);
            List<HistoryEntry> back = HistoryStore.Load();
            Assert.Equal(20, back.Count);
            Assert.Equal(74, back[0].Score);
            Assert.Equal(55, back[19].Score);
            Assert.Equal(88.5, back[0].PeakTemp);
        }

        [Fact]
        public void ABrokenOrHostileFileLosesOnlyItsBadEntries()
        {
            // Only the first and last entries survive. The others have an unreadable date, a score
            // of 150, no seconds, or are not objects at all. The last entry's unknown verdict text
            // does not cost it its place.
            Write("{\"runs\": [" +
                  "{\"when\":\"2026-02-01T10:00:00Z\",\"seconds\":60,\"score\":70,\"verdict\":\"warm\"}," +
                  "{\"when\":\"yesterday\",\"seconds\":60,\"score\":70}," +
                  "{\"when\":\"2026-02-02T10:00:00Z\",\"seconds\":60,\"score\":150}," +
                  "{\"when\":\"2026-02-03T10:00:00Z\",\"score\":90}," +
                  "42, \"text\", null," +
                  "{\"when\":\"2026-02-04T10:00:00Z\",\"seconds\":180,\"score\":35,\"verdict\":\"<script>\"}]}");
            List<HistoryEntry> back = HistoryStore.Load();
            Assert.Equal(new[] { 35, 70 }, back.Select(h => h.Score));
            // The newer entry, with score 35, comes first, and its verdict reads Heavy instead of
            // the stored text.
            Assert.Equal(Verdict.Heavy, back[0].Verdict);

            Write("{\"runs\": [{\"when\":\"2026-02-01T10:00:00Z\",\"seconds\":60,");
            Assert.Empty(HistoryStore.Load());
            // A hundred thousand open brackets must also give an empty history, not an exception
            // from deep nesting.
            Write(new string('[', 100000));
            Assert.Empty(HistoryStore.Load());
        }
    }

    public class JsonTests
    {
        [Fact]
        public void RefusesBadText()
        {
            // Each input breaks one rule: empty text, an unclosed string, a cut-off literal, a
            // missing colon, two values, single quotes, a malformed number, a raw newline inside a
            // string, and a number too large for a double.
            foreach (string bad in new[] { "", "\"abc", "tru", "{\"a\" 1}", "1 2", "{'a':1}", "[01x]", "\"a\nb\"", "1e999" })
                Assert.Throws<FormatException>(() => Json.Parse(bad));
        }
    }
}
