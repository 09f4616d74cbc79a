/*
 * Plays a video from StreamingAssets and, after F2 is pressed, replays every gaze CSV in the
 * result folder over it as half-transparent red discs, one per file. StartCSVPlayback loads each
 * file into a frame-to-point dictionary and restarts the video. While it plays, Update looks up
 * the current frame in every dictionary, draws the points it finds, logs them all on one line and
 * stops at the last frame. All drawing uses the texture Start builds from
 * videoPlayer.targetTexture.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

public class PlayAllGazes : MonoBehaviour
{
    [Tooltip("StreamingAssets 内の動画ファイル名 (例: mac01.mp4)")]
    public string videoFileName = "mac01.mp4";

    [Tooltip("注視点円の直径 (px)")]
    public int circleDiameter = 100;

    [Header("Video Player")]
    public VideoPlayer   videoPlayer;

    [Header("Overlay")]
    public RawImage      overlayImage;

    [Header("UI Text")]
    public Text          frameText, statusText;

    // 各 CSV の全フレーム注視データを保持
    private List<Dictionary<ulong, Vector2>> allDatasets = new List<Dictionary<ulong, Vector2>>();

    // 再生／ログ表示のオン・オフを管理するフラグ
    private bool isCSVMode = false;

    private Texture2D overlayTex;
    private int       texW, texH;

    void Start()
    {
        // 動画ソースをセットしてロード（即再生せず停止）
        string path = Path.Combine(Application.streamingAssetsPath, videoFileName);
        videoPlayer.url        = path;
        videoPlayer.playOnAwake = false;
        videoPlayer.Pause();
        if (statusText != null)
            statusText.text = "動画ロード: " + videoFileName;

        // ターゲットテクスチャ取得
        var rt = videoPlayer.targetTexture;
        if (rt == null)
        {
            Debug.LogError("videoPlayer.targetTexture が設定されていません");
            // Without a target texture the overlay is never created, so F2 playback does not
            // start.
            return;
        }
        texW = rt.width;
        texH = rt.height;

        // オーバーレイ用テクスチャ生成
        overlayTex = new Texture2D(texW, texH, TextureFormat.RGBA32, false);
        overlayImage.texture = overlayTex;
        ClearOverlay();
        overlayTex.Apply();

        // ダーティを伝播
        overlayImage.SetAllDirty();
    }

    void Update()
    {
        // F2 キーで CSV モードに切り替え＆再生開始
        if (Input.GetKeyDown(KeyCode.F2))
            StartCSVPlayback();

        // CSV再生中のみループしてオーバーレイ＆ログ出力
        if (isCSVMode && videoPlayer.isPlaying)
        {
            // The frame is read once per Update, so frames the video passes between updates are
            // never looked up, and a frame lasting several updates is drawn again each time.
            ulong frameNum = (ulong)videoPlayer.frame;
            ulong total    = videoPlayer.frameCount;
            if (frameText != null)
                frameText.text = $"{frameNum}/{total}";

            ClearOverlay();

            // 各 dataset ごとにログ用文字列を組み立て
            string logLine = string.Empty;
            // Each dictionary in allDatasets is one file; with two files where only the first has
            // frame 10 at (512.3, 300), the log line is X1=512.300,Y1=300.000,X2=NaN,Y2=NaN, and a
            // missing frame draws nothing.
            for (int i = 0; i < allDatasets.Count; i++)
            {
                var ds = allDatasets[i];
                if (ds.TryGetValue(frameNum, out var xy))
                {
                    // 円描画
                    int cx = Mathf.RoundToInt(xy.x / Screen.width  * texW);
                    int cy = Mathf.RoundToInt((1f - xy.y / Screen.height) * texH);
                    DrawCircle(cx, cy);

                    logLine += $"X{i+1}={xy.x:F3},Y{i+1}={xy.y:F3},";
                }
                else
                {
                    logLine += $"X{i+1}=NaN,Y{i+1}=NaN,";
                }
            }
            overlayTex.Apply();
            overlayImage.SetAllDirty();
            // UnityのLogに出力（末尾のカンマは削除）
            Debug.Log(logLine.TrimEnd(','));

            // 再生終了チェック
            if (frameNum >= total - 1)
            {
                // With 300 frames this fires at frame 299 or later; the overlay keeps its last
                // drawing, because nothing clears it once playback ends.
                videoPlayer.Pause();
                isCSVMode = false;
                if (statusText != null)
                    statusText.text = "CSV再生終了";
            }
        }
    }

    /// <summary>
    /// Every F2 press runs this again, reloading all files from disk and restarting from frame 0,
    /// even while playback is already running.
    /// </summary>
    void StartCSVPlayback()
    {
        // Start made no overlay to draw on, having found no target texture.
        if (overlayTex == null) return;

        // 既存データクリア
        allDatasets.Clear();

        // result フォルダから CSV を全て読み込む
        string folder = Application.isEditor
            ? Path.Combine(Application.dataPath, "result")
            : Path.Combine(Path.GetDirectoryName(Application.dataPath), "result");
        // In the editor the folder is result under the Assets folder; in a player it is result
        // beside the player's data folder, the same place the recorders in RecordGaze and
        // RecordAndPlayGaze write.
        if (!Directory.Exists(folder))
        {
            if (statusText != null)
                statusText.text = "resultフォルダが見つかりません";
            return;
        }

        // Files are taken in the order Directory.GetFiles returns them, and that order sets the
        // dataset numbers in the log.
        foreach (var file in Directory.GetFiles(folder, "*.csv"))
        {
            var data = new Dictionary<ulong, Vector2>();
            foreach (var line in File.ReadAllLines(file))
            {
                // ヘッダ行はスキップ
                if (line.StartsWith("Frame")) continue;
                // Lines that fail the parse are skipped without notice, and a repeated frame
                // number keeps its last row.
                var parts = line.Split(',');
                // Rows need all five recorded columns; only frame, X and Y are used, and floats
                // are read with a '.' decimal point whatever the current culture.
                if (parts.Length >= 5
                    && ulong.TryParse(parts[0], out var frame)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    data[frame] = new Vector2(x, y);
                }
            }
            allDatasets.Add(data);
            Debug.Log($"{Path.GetFileName(file)} を読み込みました");
        }

        // CSV映像再生モード開始
        isCSVMode = true;
        videoPlayer.frame = 0;
        videoPlayer.Play();
        if (statusText != null)
            statusText.text = $"CSV再生開始: {allDatasets.Count} 件";
    }

    void ClearOverlay()
    {
        var col = new Color(0, 0, 0, 0);
        var cols = overlayTex.GetPixels();
        for (int i = 0; i < cols.Length; i++) cols[i] = col;
        overlayTex.SetPixels(cols);
    }

    void DrawCircle(int cx, int cy)
    {
        // Integer halving gives diameters 100 and 101 the same radius of 50; for column x = 30 the
        // disc spans rows -40 to 40, since sqrt(2500 - 900) = 40, and pixels outside the texture
        // are dropped.
        int r = circleDiameter / 2;
        for (int x = -r; x <= r; x++)
        {
            int yExtent = (int)Mathf.Sqrt(r * r - x * x);
            for (int y = -yExtent; y <= yExtent; y++)
            {
                int px = cx + x, py = cy + y;
                if (px >= 0 && px < texW && py >= 0 && py < texH)
                    overlayTex.SetPixel(px, py, new Color(1, 0, 0, 0.5f));
            }
        }
    }
}
