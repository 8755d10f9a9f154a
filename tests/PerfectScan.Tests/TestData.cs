/*
 * Finds test files in the "data" folder beside the test assembly; Open reads a whole file into a
 * fresh MemoryStream.
 */
using System.IO;

namespace PerfectScan.Tests
{
    static class TestData
    {
        public static string PathOf(string name)
        {
            return Path.Combine(System.AppContext.BaseDirectory, "data", name);
        }

        public static MemoryStream Open(string name)
        {
            return new MemoryStream(File.ReadAllBytes(PathOf(name)));
        }
    }
}
