/*
 * Checks how PathEx compares paths and builds relative paths, using Unix-style inputs.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class PathExTests
    {
        [Fact]
        public void EqualPathIgnoresTrailingSeparatorCaseAndRelativeForm()
        {
            var cwd = Directory.GetCurrentDirectory();
            // By default, case and a trailing separator are ignored and a relative path is
            // resolved against the current directory. An ordinal comparison makes case count.
            Assert.True(PathEx.EqualPath("/A/b/", "/a/B"));
            Assert.True(PathEx.EqualPath("sub", Path.Combine(cwd, "sub")));
            Assert.False(PathEx.EqualPath("/a/b", "/a/B", StringComparison.Ordinal));
            Assert.True(new DirectoryInfo(cwd).EqualPath(new DirectoryInfo(cwd + "/")));
        }

        [Fact]
        public void GetRelativePathClimbsFromLeftoverSegmentsAndKeepsUnrelatedPaths()
        {
            // From /a/x, /a/b/c is reached by climbing out of x and going down through b to c. The
            // test checks only that the result starts with ..\ and ends with c, and the separators
            // are backslashes.
            var sibling = PathEx.GetRelativePath("/a/b/c", "/a/x");
            Assert.StartsWith("..\\", sibling);
            Assert.EndsWith("c", sibling);
            // The same path, even written with a doubled and a trailing slash, gives .\ as its
            // relative path.
            Assert.Equal(".\\", PathEx.GetRelativePath("/a/b", "/a//b/"));
            Assert.Equal("c", PathEx.GetRelativePath("/a/b/c", "/a/b").Trim('.', '\\', '/'));
            // Whole segments only: "/ab" shares nothing with "/a", so the input comes back.
            Assert.Equal("/ab/c", PathEx.GetRelativePath("/ab/c", "/a"));
        }
    }
}
