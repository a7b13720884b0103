/*
 * End-to-end tests that launch the Game stub and the WelroNex bridge as separate dotnet processes
 * and read the bridge's standard output one JSON line at a time. The Game stub writes frames into
 * a temp file named after the map, and the bridge is expected to turn them into JSON lines. A test
 * changes values mid-run by writing name=value pairs to the Game's standard input. ReadUntil skips
 * lines until one matches, so early or stale frames do not fail a test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace WelroNex.Tests
{
    // Each test runs the built programs on a map of its own; Dispose ends them and deletes the map.
    public sealed class BridgeTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no backslash, so after the "Local\" prefix this
        /// name is exactly the temp file name that both stubs derive from the text after the last
        /// backslash.
        /// </summary>
        readonly string map = "WelroNexTest" + Guid.NewGuid().ToString("N");
        Process game, bridge;

        string MapFile => Path.Combine(Path.GetTempPath(), map);

        [Fact]
        public void StreamsTheGameValuesAndTheirChanges()
        {
            // Game joins all its arguments and keeps only name=value pairs, so -map and the map
            // name set nothing. Trailer0 is attached with cargo damage 0.2, while trailer1 is left
            // unattached because it is not given.
            game = Start("Game", "-map", @"Local\" + map, "game=ats", "version=1.53", "speed=80", "gear=7",
                "engine=0.1", "wheels=0.3", "trailers=2", "trailer0.attached=true", "trailer0.cargo=0.2", "trailer1.body=0.9");
            // Length > 0 waits until the Game has also sized the new file to 4096 bytes, so the
            // bridge never maps an empty file.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(MapFile) && new FileInfo(MapFile).Length > 0, 10000));
            // The first map never exists and the last -map has no value; the assertions below
            // still expect the real map's values.
            bridge = Start("WelroNex", "-map", @"Local\Missing" + map, "-map", @"Local\" + map, "-map");

            var json = ReadUntil(line => line.TryGetProperty("speed", out _));
            Assert.Equal("ats", json.GetProperty("game").GetString());
            Assert.Equal("1.53", json.GetProperty("gameVersion").GetString());
            Assert.Equal(80, json.GetProperty("speed").GetDouble());
            Assert.Equal(7, json.GetProperty("gear").GetInt32());
            // Engine 0.1 and wheels 0.3 give an expected truck damage of 0.3, the larger one.
            Assert.Equal(0.3, json.GetProperty("truckDamage").GetDouble());
            // The detached trailer's higher damage is left out.
            Assert.Equal(0.2, json.GetProperty("trailerDamage").GetDouble());

            // Game parses this line like its arguments, so later frames carry speed 50 and no
            // attached trailer.
            game.StandardInput.WriteLine("speed=50 trailer0.attached=false");
            game.StandardInput.Flush();
            // Frames with speed 80 may still be queued in the output, so lines are read until the
            // new speed shows.
            json = ReadUntil(line => line.GetProperty("speed").GetDouble() == 50);
            Assert.False(json.TryGetProperty("trailerDamage", out _));
        }

        [Fact]
        public void ReportsWaitingGameWhenNoNewDataComes()
        {
            game = Start("Game", "-map", @"Local\" + map, "speed=80");
            // Closing standard input ends the Game's read loop, so it exits and the file keeps a
            // timestamp that no longer advances.
            game.StandardInput.Close();
            Assert.True(game.WaitForExit(10000));
            bridge = Start("WelroNex", "-map", @"Local\" + map);

            // GetRawText compares exact text, so the property order and spacing of the bridge's
            // line matter.
            ReadUntil(line => line.GetRawText() == "{\"ok\":true,\"sdk\":false,\"error\":\"waiting_game\"}");
        }

        [Fact]
        public void ReportsAMapThatCannotBeOpened()
        {
            bridge = Start("WelroNex", "-map", @"Local\" + map);

            Assert.Equal("{\"ok\":false,\"error\":\"mmf_open_failed\"}", ReadLine(bridge.StandardOutput));
            Assert.StartsWith("TELEMETRY_BRIDGE_ERROR ", ReadLine(bridge.StandardError));
        }

        static Process Start(string program, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        static string ReadLine(StreamReader reader)
        {
            var line = reader.ReadLineAsync();
            Assert.True(line.Wait(10000), "no line within 10 s");
            return line.Result;
        }

        JsonElement ReadUntil(Func<JsonElement, bool> wanted)
        {
            // The deadline is checked only between lines, and each ReadLine may wait 10 s more; a
            // line that is not JSON makes Parse throw.
            for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline;)
            {
                var json = JsonDocument.Parse(ReadLine(bridge.StandardOutput)).RootElement;
                if (wanted(json)) return json;
            }
            throw new TimeoutException("the wanted line did not come");
        }

        public void Dispose()
        {
            foreach (var process in new[] { game, bridge })
            {
                // The null checks cover tests that start only the bridge; Kill(true) also ends
                // child processes.
                process?.Kill(true);
                process?.Dispose();
            }
            File.Delete(MapFile);
        }
    }
}
