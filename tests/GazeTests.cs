/*
 * Runs each gaze scene against a fake tracker and checks what it draws, writes and logs. GazeTests
 * builds a scene the way the player does and points Application.dataPath at a fresh temporary
 * folder. It also routes console output into one buffer so that log lines can be searched. Tracker
 * plays the server side of the socket that EyeTribeTCP opens in Start. A test loads a scene, may
 * push gaze frames, drives it with Step, then inspects the overlay texture, the CSV files in the
 * result folder and the status text.
 */
using UnityEngine;
using UnityEngine.Video;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// The tracker's port and the engine stand-in's statics are shared, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the tracker's server on 127.0.0.1:6555 for one test.
/// </summary>
sealed class Tracker : IDisposable
{
    /// <summary>
    /// The listener must already be listening when Scene.Start runs, since the connection is made
    /// there; Load therefore creates the Tracker before the scene.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 6555);
    TcpClient    client;
    StreamWriter writer;

    public Tracker() { listener.Start(); }

    // Takes the connection EyeTribeTCP opened in Start and returns its first request.
    public string Accept()
    {
        // Blocks until EyeTribeTCP connects, so it is only called when a Tracker was made for the
        // test.
        client = listener.AcceptTcpClient();
        writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        // This reader is not kept, so requests after the first are left unread on the socket.
        return new StreamReader(client.GetStream()).ReadLine();
    }

    /// <summary>
    /// Accept must have run first; writer is null until then.
    /// </summary>
    public void Send(string line) { writer.WriteLine(line); }

    // Ends the stream EyeTribeTCP reads, while still taking its heartbeats.
    public void CloseSending() { client.Client.Shutdown(SocketShutdown.Send); }

    public void Dispose()
    {
        // client stays null when Accept was never called.
        client?.Close();
        listener.Stop();
    }
}

/// <summary>
/// Each test plays one scene as the player joins it, with its own folder for Application.dataPath.
/// </summary>
public class GazeTests : IDisposable
{
    /// <summary>
    /// The tests expect overlay pixels with alpha 0.5, not the opaque Color.red.
    /// </summary>
    static readonly Color Red  = new Color(1, 0, 0, 0.5f);
    static readonly Color Blue = new Color(0, 0, 1, 0.5f);

    readonly string       dir    = Directory.CreateTempSubdirectory("gaze").FullName;
    readonly StringWriter output = new StringWriter();
    readonly TextWriter   log;
    readonly CultureInfo  culture = CultureInfo.CurrentCulture;
    Tracker tracker;
    Scene   scene;

    public GazeTests()
    {
        // Each test gets its own data folder, so Result() resolves to dir/result and files from
        // earlier tests are never seen.
        Application.dataPath = Path.Combine(dir, "Data");
        // The static flag is reset here because an Escape in an earlier test leaves it set.
        Application.quitRequested = false;
        // Output arrives from the scene's threads as well as the test's, so every write goes
        // through a synchronized wrapper.
        log = TextWriter.Synchronized(output);
        Console.SetOut(log);
        Console.SetError(log);
    }

    public void Dispose()
    {
        // CommaCulture changes the current culture, so it is put back before the next test.
        CultureInfo.CurrentCulture = culture;
        // Destroy runs before the folder is deleted, so any file a scene finishes in OnDestroy is
        // written while dir still exists.
        scene?.Destroy();
        tracker?.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Locks the same writer so that reading the buffer does not overlap a write made through it.
    /// </summary>
    string Log() { lock (log) return output.ToString(); }

    string Result(string file = "") { return Path.Combine(dir, "result", file); }

    EyeTribeTCP Eye { get { return scene.components.OfType<EyeTribeTCP>().First(); } }

    // Loads and starts a scene; with a tracker, returns EyeTribeTCP's first request.
    string Load(string name, ulong frames = 300, bool withTracker = true)
    {
        if (withTracker) tracker = new Tracker();
        scene = Scene.Load(name, frames);
        scene.Start();
        return tracker?.Accept();
    }

    // Pushes one gaze frame and waits until EyeTribeTCP has read it.
    void Gaze(float x, float y, bool fix = true, int state = 7)
    {
        // x and y are formatted in the current culture, so tests call Gaze before CommaCulture;
        // under de-DE, 960.5 would become 960,5 and break the JSON.
        tracker.Send("{\"category\":\"tracker\",\"request\":\"get\",\"statuscode\":200,\"values\":{\"frame\":"
                   + $"{{\"avg\":{{\"x\":{x},\"y\":{y}}},\"fix\":{(fix ? "true" : "false")},\"state\":{state}}}}}}}");
        // Fails the test if EyeTribeTCP has not taken the frame within five seconds.
        Assert.True(SpinWait.SpinUntil(() => Eye.GazeX == x && Eye.GazeY == y, 5000));
    }

    // Numbers written in this culture take a decimal comma, as on a German system.
    static void CommaCulture() { CultureInfo.CurrentCulture = new CultureInfo("de-DE"); }

    /// <summary>
    /// Index is row times the 640 width plus column, from the bottom left; for example, (160, 270)
    /// is element 172960.
    /// </summary>
    Color Pixel(int x, int y) { return ((Texture2D)scene.overlayImage.texture).GetPixels()[y * 640 + x]; }

    [Fact]
    public void LiveGaze_AsksForPushThenTakesEachPushedFrame()
    {
        Assert.Equal("{\"category\":\"tracker\",\"request\":\"set\",\"values\":{\"push\":true,\"version\":1}}",
                     Load("overlay"));
        Gaze(960, 540);
        Assert.True(Eye.IsFixated);
        Assert.True(Eye.IsTracking);
    }

    [Fact]
    public void LiveGaze_State6IsNotTracking_HeartbeatsAndBrokenLinesLeaveTheGaze()
    {
        Load("overlay");
        // With fix false and state 6, the test expects the tracker to report neither fixation nor
        // tracking.
        Gaze(30, 40, false, 6);
        Assert.False(Eye.IsFixated);
        Assert.False(Eye.IsTracking);

        tracker.Send("{\"category\":\"heartbeat\",\"statuscode\":200}");
        tracker.Send("{broken");
        // Waiting for the parse error's log line shows that both lines were read before checking
        // that the gaze is unchanged.
        Assert.True(SpinWait.SpinUntil(() => Log().Contains("JSON 解析エラー"), 5000));
        Assert.Equal((30f, 40f, false), (Eye.GazeX, Eye.GazeY, Eye.IsTracking));
    }

    [Fact]
    public void LiveGaze_TrackerEndsItsStream_TheReceiveLoopEnds()
    {
        Load("overlay");
        tracker.CloseSending();
        // The thread is a private field, so it is read by reflection; Join returns true only if
        // the loop ended within five seconds.
        var receive = (Thread)typeof(EyeTribeTCP).GetField("receiveThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Eye);
        Assert.True(receive.Join(5000));
    }

    [Fact]
    public void LiveGaze_NoTracker_LogsTheFailureAndStaysAtZero()
    {
        // Nothing listens on the port, so connecting fails; one frame later the gaze must still be
        // zero.
        Load("overlay", withTracker: false);
        scene.Step();
        Assert.Contains("EyeTribe 接続失敗", Log());
        Assert.Equal((0f, 0f), (Eye.GazeX, Eye.GazeY));
    }

    [Fact]
    public void Overlay_DrawsAHalfRedDiscAtTheGaze_YFlipped()
    {
        Load("overlay");
        Gaze(480, 270);
        scene.Step();
        // 480 / 1920 * 640 = 160; (1 - 270 / 1080) * 360 = 270
        Assert.Equal(Red, Pixel(160, 270));
        // The disc reaches 50 pixels above its centre but not 51 pixels to its right, and row 90
        // lies 180 pixels below it.
        Assert.Equal(Red, Pixel(160, 270 + 50));
        Assert.Equal(default(Color), Pixel(160, 90));
        Assert.Equal(default(Color), Pixel(160 + 51, 270));
    }

    [Fact]
    public void Record_F1WritesARowEachFrameUntilTheClipsLastFrame_WithADecimalPointInAnyCulture()
    {
        // With a 3-frame clip, F1 in the first Step writes frame 0 and the next two Steps write
        // frames 1 and 2, giving a header and three rows.
        Load("record", 3);
        Gaze(960.5f, 540);
        // Switched only after Gaze, so the pushed JSON keeps its decimal point; the rows must keep
        // one as well.
        CommaCulture();
        scene.Step(KeyCode.F1);
        scene.Step();
        scene.Step();
        Assert.Equal(new[] { "Frame,X,Y,Fix,Track", "0,960.500,540.000,True,True",
                             "1,960.500,540.000,True,True", "2,960.500,540.000,True,True" },
                     File.ReadAllLines(Directory.GetFiles(Result()).Single()));
        Assert.StartsWith("保存完了", scene.statusText.text);
    }

    [Fact]
    public void Record_SecondF1ClosesTheFile()
    {
        Load("record");
        scene.Step(KeyCode.F1);
        // The second F1 comes one frame later, so the file holds the header and one row.
        scene.Step(KeyCode.F1);
        scene.Step();
        Assert.Equal(2, File.ReadAllLines(Directory.GetFiles(Result()).Single()).Length);
        Assert.False(scene.components.OfType<VideoPlayer>().First().isPlaying);
    }

    [Fact]
    public void Play_F2ReplaysEveryCsv_NaNWhereAFileLacksTheFrame()
    {
        Directory.CreateDirectory(Result());
        // a.csv frame 0 (96, 108) maps to (96 / 1920 * 640, (1 - 108 / 1080) * 360) = (32, 324);
        // b.csv's (480, 270) maps to (160, 270); a.csv frame 1 (960, 540) maps to (320, 180).
        File.WriteAllLines(Result("a.csv"), new[] { "Frame,X,Y,Fix,Track", "0,96,108,True,True", "1,960,540,True,True" });
        File.WriteAllLines(Result("b.csv"), new[] { "Frame,X,Y,Fix,Track", "0,480,270,True,True" });
        Load("play", 2, withTracker: false);

        scene.Step(KeyCode.F2);
        Assert.Equal(Red, Pixel(32, 324));
        Assert.Equal(Red, Pixel(160, 270));
        scene.Step();
        Assert.Equal(Red, Pixel(320, 180));
        // b.csv has no frame 1, so its disc is gone and its columns log as NaN.
        Assert.Equal(default(Color), Pixel(160, 270));
        Assert.Equal("CSV再生終了", scene.statusText.text);

        // Files are read in the folder's order, which their loading lines tell.
        bool aFirst = Log().IndexOf("a.csv") < Log().IndexOf("b.csv");
        // The folder's order is not fixed, so the expected columns follow whichever file was
        // logged first.
        var expected = aFirst
            ? new[] { "X1=96.000,Y1=108.000,X2=480.000,Y2=270.000", "X1=960.000,Y1=540.000,X2=NaN,Y2=NaN" }
            : new[] { "X1=480.000,Y1=270.000,X2=96.000,Y2=108.000", "X1=NaN,Y1=NaN,X2=960.000,Y2=540.000" };
        Assert.Equal(expected, Log().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("X1=")));
    }

    [Fact]
    public void Play_ReadsADecimalPointInACommaCulture()
    {
        Directory.CreateDirectory(Result());
        // 960.5 / 1920 * 640 rounds to 320, and (1 - 540.5 / 1080) * 360 rounds to 180.
        File.WriteAllLines(Result("a.csv"), new[] { "Frame,X,Y,Fix,Track", "0,960.5,540.5,True,True" });
        Load("play", 1, withTracker: false);
        CommaCulture();
        scene.Step(KeyCode.F2);
        Assert.Equal(Red, Pixel(320, 180));
    }

    [Fact]
    public void Play_NoResultFolder_SaysSoAndPlaysNothing()
    {
        Load("play", withTracker: false);
        scene.Step(KeyCode.F2);
        Assert.Equal("resultフォルダが見つかりません", scene.statusText.text);
        Assert.False(scene.components.OfType<VideoPlayer>().First().isPlaying);
    }

    [Fact]
    public void RecordAndPlay_F2StopsTheRecordingAndReplaysIt_MFilesBlue_ThenPausesAndResumes()
    {
        Directory.CreateDirectory(Result());
        // A file whose name starts with M is expected in blue, and the new recording in red.
        File.WriteAllLines(Result("M01.csv"), new[] { "Frame,X,Y,Fix,Track", "0,480,270,True,True" });
        Load("recordandplay");
        Gaze(960, 540);
        CommaCulture();
        scene.Step(KeyCode.F1);
        scene.Step();
        scene.Step(KeyCode.F2);
        var recorded = Directory.GetFiles(Result(), "GAZE_*.csv").Single();
        // Rows are written in the F1 frame and the next one; F2 then stops the recording, leaving
        // a header and two rows.
        Assert.Equal(3, File.ReadAllLines(recorded).Length);
        Assert.Equal(Red,  Pixel(320, 180));
        Assert.Equal(Blue, Pixel(160, 270));

        var video = scene.components.OfType<VideoPlayer>().First();
        scene.Step(KeyCode.F2);
        // Each further F2 toggles between paused and playing.
        Assert.Equal(("CSV一時停止", false), (scene.statusText.text, video.isPlaying));
        scene.Step(KeyCode.F2);
        Assert.Equal(("CSV再開", true), (scene.statusText.text, video.isPlaying));
    }

    [Fact]
    public void RecordAndPlay_EscapeQuitsAndTheOpenRecordingIsSaved()
    {
        Load("recordandplay");
        scene.Step(KeyCode.F1);
        scene.Step(KeyCode.Escape);
        Assert.True(Application.quitRequested);
        scene.Destroy();
        // Escape only requests quitting; the file is checked after Destroy, with a header and rows
        // for the F1 and Escape frames.
        Assert.Equal(3, File.ReadAllLines(Directory.GetFiles(Result()).Single()).Length);
    }
}
