using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json.Nodes;
using BlackTheFall;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The start's bug reporter (F7) filing its report through Jira to the tracker stand-in on 127.0.0.1.
    public class BugReporterTests
    {
        /// <summary>
        /// Each call moves the mouse, sets button 0 and advances one frame. A drag is therefore a
        /// run of calls with down true, ended by one with down false.
        /// </summary>
        static void Mouse(float x, float y, bool down)
        {
            Host.SetMouse(new Vector3(x, y, 0f));
            Host.SetMouseButton(0, down);
            Host.Step();
        }

        /// <summary>
        /// Reads a private instance field by name through reflection and counts it as an
        /// ICollection; the field name must match exactly.
        /// </summary>
        static int Count(BugReporter r, string field)
        {
            return ((ICollection)typeof(BugReporter).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(r)).Count;
        }

        [Fact]
        public void F7PausesKeepsTheStrokesAndFilesTheReportWithItsScreenshot()
        {
            TestWorld.Reset();
            using (JiraServer tracker = new JiraServer())
            {
                // Points the reporter at the local server through this preference before the game
                // starts.
                PlayerPrefs.SetString("BlackTheFall.BugReport.Tracker", tracker.Url);
                Play.ToGame();
                BugReporter reporter = BugReporter.Instance;

                Play.Do("key F7");
                Assert.Equal(0f, Time.timeScale);

                Play.Do("guiclick Draw");
                Mouse(100, 100, true);
                Mouse(120, 100, true);
                Mouse(121, 100, true); // under 3 px: not kept
                Mouse(140, 110, true);
                Mouse(140, 110, false);
                // Of the four pressed positions, the third is under 3 px from the second and is
                // dropped. The release repeats the last point. That leaves one stroke of three
                // points: (100,100), (120,100) and (140,110).
                Assert.Equal((1, 3), (Count(reporter, "_strokes"), Count(reporter, "_points")));

                Play.Do("guiclick Finished", "frames 2", "guitype Your email: = tester@example.org", "guitype Summary: = Falls through the floor",
                    "guitype Description: = Walk left.", "guiclick Code", "guiclick HIGH", "guiclick BUG Report");

                // Assert.Single fails on zero or several issues, so the form must have posted
                // exactly one.
                JiraServer.Issue issue = Assert.Single(tracker.Issues);
                JsonObject f = issue.Fields;
                Assert.Equal(("BTFDEV", "[z1s1] Falls through the floor"), ((string)f["project"]["key"], (string)f["summary"]));
                Assert.Equal(("Bug", "High", "Code"), ((string)f["issuetype"]["name"], (string)f["priority"]["name"], (string)f["components"][0]["name"]));
                Assert.Contains("tester@example.org", (string)f["description"]);
                Assert.Contains("Maximum Texture Size: 16384\n", (string)f["description"]);
                byte[] png = issue.Attachments["debugscreenshot.png"];
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
                // A time scale back at 1 shows that filing the report unpauses the game.
                Assert.Equal(1f, Time.timeScale);
                Assert.Empty(Host.Exceptions);
            }
        }

        [Fact]
        public void ARefusedIssueIsLoggedAndNothingIsFiled()
        {
            TestWorld.Reset();
            var errors = new List<string>();
            // Only error-level messages are kept; the handler is removed in finally so a failing
            // assert does not leave it attached.
            Action<string, LogType> log = (m, t) => { if (t == LogType.Error) errors.Add(m); };
            Host.Log += log;
            try
            {
                using (JiraServer tracker = new JiraServer())
                {
                    Jira jira = new Jira { Url = tracker.Url, UserName = "u", Password = "p", ProjectKey = "BTFDEV", Summary = "", IssueType = "Bug" };
                    Assert.Null(jira.AddJiraIssue());
                    Assert.Contains(errors, e => e.Contains("answered 400") && e.Contains("summary"));
                }
            }
            finally
            {
                Host.Log -= log;
            }
        }
    }
}
