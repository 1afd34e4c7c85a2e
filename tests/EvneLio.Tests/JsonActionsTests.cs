/*
 * Tests the JSON read, write, delete and merge actions, and the comment stripper, against files in
 * a fresh temporary folder. Each test writes a commented JSON file with Write and calls
 * JsonActions with a slash path. It then reads the result back through GetJsonValue or the raw
 * bytes. xUnit builds a new class instance for each test, so each test gets its own folder, and
 * Dispose deletes that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using EvneLio.CommonActions;
using EvneLio.Utilities;
using Xunit;

namespace EvneLio.Tests
{
    public class JsonActionsTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp path, so tests running side by side do not share files; the
        /// logger's log.txt is created here too and goes with Dispose.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly JsonActions json;

        public JsonActionsTests() => json = new JsonActions(new FileLogger(Path.Combine(dir, "log.txt")));

        public void Dispose() => Directory.Delete(dir, true);

        private string Write(string name, string text, bool bom = false)
        {
            string path = Path.Combine(dir, name);
            // UTF8Encoding(bom) writes the byte order mark only when bom is true, which
            // Save_KeepsThePreamble relies on.
            File.WriteAllText(path, text, new UTF8Encoding(bom));
            return path;
        }

        /// <summary>
        /// Holds a line comment, a block comment and a URL whose "//" sits inside a string, so a
        /// read must drop the comments and keep the string whole.
        /// </summary>
        private const string Settings = "// settings\n{ \"AppSettings\": { /* port */ \"Port\": 5000, \"Url\": \"http://x//y\" } }";

        [Fact]
        public void GetJsonValue_ReadsThroughComments()
        {
            string file = Write("a.json", Settings);
            Assert.Equal("5000", json.GetJsonValue(file, "/AppSettings/Port"));
            Assert.Equal("http://x//y", json.GetJsonValue(file, "/AppSettings/Url"));
            // A path that names no key yields null rather than an exception.
            Assert.Null(json.GetJsonValue(file, "/AppSettings/Missing"));
        }

        [Fact]
        public void SetJsonValue_ReplacesAndCreatesMissingLevels()
        {
            string file = Write("a.json", Settings);
            json.SetJsonValue(file, "/AppSettings/Port", "6000", "number");
            // Neither Db nor Connection exists yet, so the setter has to create both intermediate
            // objects before writing Name.
            json.SetJsonValue(file, "/AppSettings/Db/Connection/Name", "main");
            Assert.Equal("6000", json.GetJsonValue(file, "/AppSettings/Port"));
            Assert.Equal("main", json.GetJsonValue(file, "/AppSettings/Db/Connection/Name"));
            // With the "number" type the value is written unquoted, so the quoted form must not
            // appear in the raw text.
            Assert.DoesNotContain("\"6000\"", File.ReadAllText(file));
        }

        [Fact]
        public void DeleteJsonValue_RemovesTheValueOnly()
        {
            string file = Write("a.json", Settings);
            json.DeleteJsonValue(file, "/AppSettings/Port");
            // Deleting a path that does not exist is expected to pass quietly and leave the file
            // as it was.
            json.DeleteJsonValue(file, "/AppSettings/Missing");
            Assert.Null(json.GetJsonValue(file, "/AppSettings/Port"));
            Assert.Equal("http://x//y", json.GetJsonValue(file, "/AppSettings/Url"));
        }

        [Fact]
        public void MergeJsonFileTo_AddsReplacesAndRecurses_SkippingExcludes()
        {
            string source = Write("s.json", "{ \"A\": 1, /* c */ \"B\": { \"C\": 2, \"D\": 3 }, \"X\": { \"Y\": 9 }, \"N\": { \"P\": 1, \"Q\": 2 } }");
            string target = Write("t.json", "{ \"A\": 0, \"B\": { \"C\": 0, \"E\": 5 } } // t");
            // "/X" excludes that whole object, while "/N/Q" excludes only one member, so N is
            // still merged, with P alone.
            json.MergeJsonFileTo(source, target, "/X", "/N/Q");
            // A missing source file must leave the target untouched rather than throw.
            json.MergeJsonFileTo(Path.Combine(dir, "none.json"), target);

            var merged = new[] { "/A", "/B/C", "/B/D", "/B/E", "/X/Y", "/N/P", "/N/Q" }.Select(p => json.GetJsonValue(target, p));
            // A and B/C take the source's 1 and 2, B/D is added, B/E keeps the target's 5, X is
            // skipped, N/P is added and N/Q stays absent.
            Assert.Equal(new[] { "1", "2", "3", "5", null, "1", null }, merged);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Save_KeepsThePreamble(bool bom)
        {
            string file = Write("a.json", Settings, bom);
            json.SetJsonValue(file, "/AppSettings/Port", "1");
            // Compares the first three bytes with the UTF-8 preamble, so the rewrite must keep a
            // mark that was present and add none where it was absent.
            bool hasBom = File.ReadAllBytes(file).Take(3).SequenceEqual(new UTF8Encoding(true).GetPreamble());
            Assert.Equal(bom, hasBom);
        }
    }

    public class CommentRemoverTests
    {
        /// <summary>
        /// Rows: comment to end of text, line comment keeping its newline, block comment with inner
        /// asterisks, markers inside double and single quoted strings, the other quote kind inside
        /// a string, and a lone slash.
        /// </summary>
        [Theory]
        [InlineData("{\"a\": 1} // end", "{\"a\": 1} ")]
        [InlineData("a // x\nb", "a \nb")]
        [InlineData("a /* b ** c */d", "a d")]
        [InlineData("\"x//y\" '/*z*/'", "\"x//y\" '/*z*/'")]
        [InlineData("\"it's // here\" 'say \"/*\"'", "\"it's // here\" 'say \"/*\"'")]
        [InlineData("a/b", "a/b")]
        public void RemoveComments_KeepsStringsAndDropsComments(string text, string expected) =>
            Assert.Equal(expected, CommentRemover.RemoveComments(text));
    }
}
