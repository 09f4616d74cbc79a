// Plays the gaze scenes in place of the Unity player: it loads a scene (creates its components and
// wires their fields as the editor would), runs its frames and passes typed keys to Input.
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

/// <summary>
/// One loaded scene: its components in update order (the tracker and the scripts first, the
/// VideoPlayer last) and the UI that shows its state.
/// </summary>
public class Scene
{
    public readonly MonoBehaviour[] components;
    public readonly RawImage        overlayImage;
    public readonly Text            statusText;

    Scene(MonoBehaviour[] components, RawImage overlayImage, Text statusText)
    {
        this.components   = components;
        this.overlayImage = overlayImage;
        this.statusText   = statusText;
    }

    /// <summary>
    /// Scenes: overlay, record, play, recordandplay. frames is the clip's length for the VideoPlayer.
    /// </summary>
    public static Scene Load(string name, ulong frames = 300)
    {
        var tracker = new EyeTribeTCP();
        var video   = new VideoPlayer { targetTexture = new RenderTexture(640, 360, 0), frameCount = frames };
        var overlay = new RawImage();
        var frameText  = new Text();
        var statusText = new Text();

        switch (name)
        {
            case "overlay":
                tracker.IsDebugmode = true;
                overlay.texture = new RenderTexture(640, 360, 0);
                return new Scene(new MonoBehaviour[] {
                    tracker,
                    new GazeOverlay { eyeTribe = tracker, overlayImage = overlay } }, overlay, null);
            case "record":
                return new Scene(new MonoBehaviour[] {
                    tracker,
                    new RecordGaze { videoPlayer = video, videoImage = new RawImage(), eyeTribe = tracker,
                                     overlayImage = overlay, frameText = frameText, statusText = statusText },
                    video }, overlay, statusText);
            case "play":
                return new Scene(new MonoBehaviour[] {
                    new PlayAllGazes { videoPlayer = video, overlayImage = overlay,
                                       frameText = frameText, statusText = statusText },
                    video }, overlay, statusText);
            case "recordandplay":
                return new Scene(new MonoBehaviour[] {
                    tracker,
                    new RecordAndPlayGaze { videoPlayer = video, videoImage = new RawImage(), eyeTribe = tracker,
                                            overlayImage = overlay, frameText = frameText, statusText = statusText },
                    video }, overlay, statusText);
            default:
                throw new ArgumentException("unknown scene: " + name + " (overlay, record, play, recordandplay)");
        }
    }

    public void Start()   { Send("Start"); }
    public void Destroy() { Send("OnDestroy"); }

    /// <summary>
    /// One frame: the given keys are down in it, and each component gets Update.
    /// </summary>
    public void Step(params KeyCode[] keys)
    {
        Input.keysDown.UnionWith(keys);
        Send("Update");
        Input.keysDown.Clear();
    }

    // Unity calls these messages on each component that declares them, private ones included.
    void Send(string message)
    {
        foreach (var c in components)
            c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?.Invoke(c, null);
    }
}

static class Player
{
    /// <summary>
    /// dotnet run --project player -- SCENE [FRAMES]; each line typed names a key pressed in the
    /// next frame, and the run ends at Application.Quit or the end of input.
    /// </summary>
    static void Main(string[] args)
    {
        var scene = Scene.Load(args.Length > 0 ? args[0] : "", args.Length > 1 ? ulong.Parse(args[1]) : 300);

        // 入力行は別スレッドで読み、フレームごとに受け取る (null は入力の終わり)
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                lines.Add(line);
            lines.Add(null);
        });
        reader.IsBackground = true;
        reader.Start();

        scene.Start();
        string shown = null;
        bool ended = false;
        while (!ended && !Application.quitRequested)
        {
            var keys = new List<KeyCode>();
            while (lines.TryTake(out var line))
            {
                if (line == null) ended = true;
                else if (Enum.TryParse(line.Trim(), true, out KeyCode key)) keys.Add(key);
            }
            scene.Step(keys.ToArray());

            // The status text is what the scene's UI would show.
            if (scene.statusText != null && scene.statusText.text != shown)
                Console.WriteLine(shown = scene.statusText.text);
            Thread.Sleep(33);
        }
        scene.Destroy();
    }
}
