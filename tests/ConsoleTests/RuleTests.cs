/*
 * Inherits from ApplicationHelper so its members can be called with no host, reset or job. These
 * tests check status codes, the runtime tmp directory and group names.
 */
using System;
using System.Collections.Generic;
using BeldeLix.Console.Solution.Configurators;
using Xunit;

namespace ConsoleTests
{
    /// <summary>The rules the jobs rest on, through ApplicationHelper's own members.</summary>
    public class RuleTests : ApplicationHelper
    {
        /// <summary>
        /// The static _noConfig is never assigned, so the base receives a null Config by reference.
        /// </summary>
        public RuleTests() : base(null, null, ref _noConfig)
        {
        }

        private static BeldeLix.Console.Resources.Configuration.Config _noConfig;

        [Fact]
        public void StatusCodes()
        {
            // Status checks ignore case, a WNG_ code counts as OK, and null is never OK.
            Assert.True(IsStatusOK("ok") && IsStatusOK("WNG_X") && !IsStatusOK("ERR_X") && !IsStatusOK(null));
            Assert.True(IsStatusWarning("wng_x") && !IsStatusWarning("OK") && !IsStatusWarning(null));
            // Only an ERR_ code counts as not OK; "KO" does not.
            Assert.True(IsStatusNOTOK("err_x") && !IsStatusNOTOK("KO") && !IsStatusNOTOK(null));
        }

        [Fact]
        public void RuntimeTmpDirFallsBackToTheRuntimeFolder()
        {
            // With neither directory set, the result is null.
            Assert.Null(GetX3RuntimeTmpDir("/"));
            X3RuntimeDir = "/opt/rt";
            Assert.Equal("/opt/rt/tmp", GetX3RuntimeTmpDir("/"));
            SetX3RuntimeTmpDir("/opt/rt", "/", "/var/tmp");
            Assert.Equal("/var/tmp", GetX3RuntimeTmpDir("/"));
            // A blank tmp directory leaves the earlier "/var/tmp" in place.
            SetX3RuntimeTmpDir(null, "/", " ");
            Assert.Equal("/var/tmp", GetX3RuntimeTmpDir("/"));
        }

        [Fact]
        public void GroupNames()
        {
            Assert.Equal("ABC", GetGroupName(new List<string> { "ABC" }, 12));
            // With three names and 12, the result is "0012-ABC-XYZ": the number padded to four
            // digits, then the first and last names, with the middle one dropped.
            Assert.Equal("0012-ABC-XYZ", GetGroupName(new List<string> { "ABC", "MID", "XYZ" }, 12));
            // An empty list throws rather than returning a name.
            Assert.Throws<ArgumentOutOfRangeException>(() => GetGroupName(new List<string>(), 1));
        }
    }
}
