/*
 * Records and replays gaze over one video. F1 writes the tracker's live point into a new CSV in
 * the result folder on each update and draws it in red. F2 loads every CSV there and draws each
 * file's point for the current video frame, in blue when the file name contains M and in red
 * otherwise. Starting one mode stops the other, and at the last frame both end, with the video
 * paused and rewound. Update does all its work only while the video is playing, so nothing is
 * drawn or written while it is paused.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

public class RecordAndPlayGaze : MonoBehaviour
{
    [Header("Video Settings")]
    public VideoPlayer videoPlayer;
    public RawImage    videoImage;
    public bool        loop;

    [Header("Eye Tribe & Recording")]
    public EyeTribeTCP eyeTribe;

    [Header("Overlay Settings")]
    public RawImage overlayImage;

    [Header("Circle Settings")]
    [Tooltip("注視点円の直径 (px)")]
    public int circleDiameter = 100;

    [Header("UI Settings")]
    public Text frameText, statusText;

    // CSV 再生用データリスト
    private List<(Dictionary<ulong,Vector2> data, bool drawBlue)> allDatasets = new ();

    // オーバーレイ用テクスチャ
    private Texture2D overlayTex;
    private int texW, texH;
    private readonly Color clearColor = new Color(0, 0, 0, 0);

    // モード管理
    private bool isRecording = false;
    private bool isPlayback  = false;

    // 録画用
    private StreamWriter writer;
    private string       recordPath;
    /// <summary>
    /// Zero means the video's frame count is not yet known; it is reset on each start and filled in
    /// by Update once frameCount is positive.
    /// </summary>
    private ulong        totalFrames = 0;

    void Start()
    {
        // 動画ロード＆再生停止
        var path = Path.Combine(Application.streamingAssetsPath, "mac01.mp4");
        videoPlayer.url         = path;
        videoPlayer.isLooping   = loop;
        videoPlayer.playOnAwake = false;
        videoPlayer.Pause();
        if (statusText != null)
            statusText.text = "動画ロード: mac01.mp4";

        // ターゲットテクスチャ取得
        var rt = videoPlayer.targetTexture;
        // When the player has no target texture, the RawImage's RenderTexture is taken and given
        // to the player; the size reads below need one of the two to exist.
        if (rt == null && videoImage.texture is RenderTexture rtex)
        {
            rt = rtex;
            videoPlayer.targetTexture = rt;
        }
        videoImage.texture = rt;
        texW = rt.width;
        texH = rt.height;

        // オーバーレイ初期化
        overlayTex = new Texture2D(texW, texH, TextureFormat.RGBA32, false);
        overlayImage.texture = overlayTex;
        ClearOverlay();
        overlayTex.Apply();
    }

    void Update()
    {
        // ESC：終了
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Application.Quit();
        }

        // F1：録画モード開始
        if (Input.GetKeyDown(KeyCode.F1) && !isRecording)
        {
            // F1 is ignored while recording, so a recording ends only at the last frame, on F2 or
            // in OnDestroy.
            if (isPlayback)
                StopPlayback();
            StartRecording();
            videoPlayer.frame = 0;
            videoPlayer.Play();
        }

        // F2 キー：CSVモード開始〜再開〜一時停止
        if (Input.GetKeyDown(KeyCode.F2))
        {
            // A first press, or one after playback has ended, stops any recording and loads the
            // files; later presses only pause or resume the video and leave isPlayback set.
            if (!isPlayback)
            {
                if (isRecording)
                    StopRecording();
                StartPlayback();   // 初回は allDatasets.Clear() と動画スタート
            }
            else
            {
                if (videoPlayer.isPlaying)
                {
                    // 再生中なら一時停止
                    videoPlayer.Pause();
                    if (statusText != null)
                        statusText.text = "CSV一時停止";
                }
                else
                {
                    // 一時停止中なら再開
                    videoPlayer.Play();
                    if (statusText != null)
                        statusText.text = "CSV再開";
                }
            }
        }

        // メインループ
        if (videoPlayer.isPlaying)
        {
            // Rows are written once per Update rather than once per video frame, so a frame
            // lasting several updates gets several rows with the same number. frameCount can read
            // 0 before the video is prepared, so the count is taken on the first update where it
            // is positive.
            ulong frameNum = (ulong)videoPlayer.frame;
            // フレーム数取得
            if (totalFrames == 0 && videoPlayer.frameCount > 0)
                totalFrames = videoPlayer.frameCount;
            if (frameText != null)
                frameText.text = $"{frameNum}/{(totalFrames>0?totalFrames.ToString():"...")}";

            // オーバーレイクリア
            ClearOverlay();

            //録画モード
            if (isRecording)
            {
                // 現在の注視点を描画
                DrawCircleAt(eyeTribe.GazeX, eyeTribe.GazeY, Color.red);
                // CSV に書き出し
                writer.WriteLine(FormattableString.Invariant($"{frameNum},{eyeTribe.GazeX:F3},{eyeTribe.GazeY:F3},{eyeTribe.IsFixated},{eyeTribe.IsTracking}"));
            }
            //CSV再生モード
            else if (isPlayback)
            {
                string logLine = string.Empty;
                // 各 dataset ごとにログ用文字列を組み立て
                for (int i = 0; i < allDatasets.Count; i++)
                {
                    var (ds, drawBlue) = allDatasets[i];
                    if (ds.TryGetValue(frameNum, out var xy))
                    {
                        // Each allDatasets entry pairs one file's frame-to-point map with the
                        // colour choice made when it was loaded.
                        var col = drawBlue ? Color.blue : Color.red;
                        DrawCircleAt(xy.x, xy.y, col);

                        logLine += $"X{i+1}={xy.x:F3},Y{i+1}={xy.y:F3},";
                    }
                    else
                    {
                        logLine += $"X{i+1}=NaN,Y{i+1}=NaN,";
                    }
                }
                // UnityのLogに出力（末尾のカンマは削除）
                Debug.Log(logLine.TrimEnd(','));
            }

            overlayTex.Apply();
            overlayImage.SetAllDirty();
            // 再生中に動画再生ループ終了
            if (totalFrames > 0 && frameNum >= totalFrames - 1)
            {
                // The totalFrames > 0 test keeps totalFrames - 1 from wrapping to ulong's maximum;
                // with 300 frames, the modes stop at frame 299 and the video is rewound to 0.
                videoPlayer.Pause();
                if (isRecording)
                    StopRecording();
                if (isPlayback)
                    StopPlayback();
                videoPlayer.frame=0;
            }
        }
    }

    // --- 録画開始 ---
    void StartRecording()
    {
        var folder = Application.isEditor
            ? Path.Combine(Application.dataPath, "result")
            : Path.Combine(Path.GetDirectoryName(Application.dataPath), "result");
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        var ts   = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        recordPath = Path.Combine(folder, $"GAZE_{ts}.csv");
        // The name holds the local time to the second, so a second start within the same second
        // reuses the name and replaces that file.
        if (File.Exists(recordPath)) File.Delete(recordPath);

        writer = new StreamWriter(recordPath, false);
        // Rows follow this header; the invariant format keeps X and Y with a '.' decimal point, so
        // the comma split in StartPlayback still finds five columns, and the flags are written as
        // True or False.
        writer.WriteLine("Frame,X,Y,Fix,Track");
        isRecording = true;
        totalFrames = 0;

        if (statusText != null)
            statusText.text = $"録画開始 → {Path.GetFileName(recordPath)}";
        Debug.Log($"録画開始: {recordPath}");
    }

    // --- 録画停止 ---
    void StopRecording()
    {
        isRecording = false;
        // This expects an open writer; it is only called while isRecording is set, and
        // StartRecording sets that flag after opening the writer.
        writer.Flush();
        writer.Close();
        writer = null;

        if (statusText != null)
            statusText.text = $"保存完了 → {Path.GetFileName(recordPath)}";
        Debug.Log($"録画終了・保存完了: {recordPath}");
    }

    // --- CSV 再生開始 ---
    void StartPlayback()
    {
        allDatasets.Clear();

        // result フォルダから CSV を全て読み込む
        string folder = Application.isEditor
            ? Path.Combine(Application.dataPath, "result")
            : Path.Combine(Path.GetDirectoryName(Application.dataPath), "result");
        if (!Directory.Exists(folder))
        {
            if (statusText != null)
                statusText.text = "resultフォルダが見つかりません";
            // A missing folder leaves isPlayback false, while a recording stopped just before in
            // Update stays stopped.
            return;
        }

        foreach (var file in Directory.GetFiles(folder, "*.csv"))
        {
            var data = new Dictionary<ulong, Vector2>();
            foreach (var line in File.ReadAllLines(file))
            {
                // ヘッダ行はスキップ
                if (line.StartsWith("Frame")) continue;
                var parts = line.Split(',');
                if (parts.Length >= 5
                    && ulong.TryParse(parts[0], out var frame)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    data[frame] = new Vector2(x, y);
                }
            }
            
            // ファイル名に 'M' を含むかどうかを判定
            bool drawBlue = Path.GetFileName(file).IndexOf("M", StringComparison.OrdinalIgnoreCase) >= 0;
            // Recorded names are GAZE_ followed by digits and contain no M, so they draw red; a
            // file renamed to include M or m draws blue.
            allDatasets.Add((data, drawBlue));
            Debug.Log($"{Path.GetFileName(file)} を読み込みました");
        }
        // CSV映像再生モード開始
        isPlayback  = true;
          // Resetting totalFrames makes Update read the frame count again after the restart below.
          totalFrames=0;
        if (statusText != null)
            statusText.text = $"CSV再生開始: {allDatasets.Count} 件";
        videoPlayer.frame = 0;
        videoPlayer.Play();
    }

    // --- CSV 再生停止 ---
    void StopPlayback()
    {
        isPlayback = false;
        if (statusText != null)
            statusText.text = "CSV再生終了";
        Debug.Log("CSV再生終了");
    }

    // --- 円描画ヘルパー ---
    void DrawCircleAt(float sx, float sy, Color col)
    {
        int cx = Mathf.RoundToInt(sx / Screen.width * texW);
        int cy = Mathf.RoundToInt((1f - sy / Screen.height) * texH);
        // Screen x is scaled to the texture width and y is flipped, as in the other overlays; the
        // radius is the diameter halved with integer division, and alpha is set to 0.5 whatever
        // col holds.
        int r = circleDiameter / 2;
        for (int x = -r; x <= r; x++)
        {
            int yExt = (int)Mathf.Sqrt(r*r - x*x);
            for (int y = -yExt; y <= yExt; y++)
            {
                int px = cx + x, py = cy + y;
                if (px >= 0 && px < texW && py >= 0 && py < texH)
                    overlayTex.SetPixel(px, py, new Color(col.r, col.g, col.b, 0.5f));
            }
        }   
    }

    // --- オーバーレイ消去 ---
    void ClearOverlay()
    {
        var cols = overlayTex.GetPixels();
        for (int i = 0; i < cols.Length; i++) cols[i] = clearColor;
        overlayTex.SetPixels(cols);
    }
    void OnDestroy()
    {
        // Closing the writer here keeps rows still buffered in it from being lost when the object
        // goes away during a recording.
        if (isRecording)
            StopRecording();
        if (isPlayback)
            StopPlayback();
    }

}
