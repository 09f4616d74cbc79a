/*
 * Records the live gaze point for one video playback into a timestamped CSV and shows it as a
 * half-transparent red disc over the video. F1 toggles recording. Starting opens a new file in the
 * result folder, rewinds the video and plays it, and each Update while it plays writes one row
 * with the frame number, the gaze position and the two tracker flags. A second F1 pauses the video
 * and closes the file, and reaching the last frame does the same. Update writes rows through the
 * writer that StartRecording opens.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using System;
using System.IO;

public class RecordGaze : MonoBehaviour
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
    public Text frameText;
    public Text statusText;

    private Texture2D overlayTex;
    private int       texW, texH;
    private readonly Color clearColor = new Color(0,0,0,0);

    // --- 録画用フィールド ---
    private bool        isRecording = false;
    private StreamWriter writer     = null;
    private string      recordPath  = null;
    private ulong       totalFrames = 0;

    void Start()
    {
        // 動画ロード＆再生停止
        var path = Path.Combine(Application.streamingAssetsPath, "mac01.mp4");
        videoPlayer.url        = path;
        videoPlayer.isLooping  = loop;
        videoPlayer.playOnAwake = false;
        videoPlayer.Pause();
        // statusText is used here and in the recording methods without a null check, so it has to
        // be assigned.
        statusText.text = "動画ロード: mac01.mp4";

        // ターゲットテクスチャ取得
        var rt = videoPlayer.targetTexture;
        // A missing target texture is replaced by the RenderTexture already on videoImage; texW
        // and texH need one of the two.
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
        // 録画開始＆動画再生
        if (Input.GetKeyDown(KeyCode.F1))
        {
            if (isRecording)
            {
                // 録画停止
                videoPlayer.Pause();
                StopRecording();
            }
            else
            {
                // 録画開始
                StartRecording();
                videoPlayer.frame = 0;
                videoPlayer.Play();
            }
        }

        // 録画中のキャプチャ＆保存
        if (videoPlayer.isPlaying)
        {
            ulong frameNum = (ulong)videoPlayer.frame;
            // This reads frameCount on every update until it is non-zero, since it can be 0 before
            // the video is prepared.
            if (totalFrames == 0)
                totalFrames = videoPlayer.frameCount;
            if (frameText != null)
                frameText.text = $"{frameNum}/{(totalFrames>0?totalFrames.ToString():"...")}";

            // The overlay is cleared only inside DrawGazeCircle, so after recording stops the last
            // disc stays visible.
            if (isRecording)
            {
                // 注視点描画
                DrawGazeCircle();
                // CSV に書き出し
                writer.WriteLine($"{frameNum}," +
                                  FormattableString.Invariant($"{eyeTribe.GazeX:F3},") +
                                  FormattableString.Invariant($"{eyeTribe.GazeY:F3},") +
                                  $"{eyeTribe.IsFixated}," +
                                  $"{eyeTribe.IsTracking}");
            }

            overlayTex.Apply();

            // ループ終了検知
            if (totalFrames > 0 && frameNum >= totalFrames - 1)
            {
                // The totalFrames > 0 test keeps totalFrames - 1 from wrapping to ulong's maximum;
                // with 300 frames the video pauses at frame 299.
                videoPlayer.Pause();
                if (isRecording)
                    StopRecording();
            }
        }
    }

    void StartRecording()
    {
        // result フォルダ（エディタ／ビルドで分岐）
        string folder = Application.isEditor
            ? Path.Combine(Application.dataPath, "result")
            : Path.Combine(Path.GetDirectoryName(Application.dataPath), "result");
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string filename = $"GAZE_{ts}.csv";
        recordPath = Path.Combine(folder, filename);

        // Two starts within the same second build the same name, and the earlier file is replaced.
        if (File.Exists(recordPath)) File.Delete(recordPath);
        writer = new StreamWriter(recordPath, false);
        // The frame number and the flags need no culture handling; X and Y use the invariant
        // format so their decimal point stays '.', which keeps the five comma-separated columns
        // the loaders expect.
        writer.WriteLine("Frame,X,Y,Fix,Track");

        isRecording = true;
        totalFrames = 0;
        statusText.text = $"録画開始 → {filename}";
        Debug.Log($"録画開始: {recordPath}");
    }

    void StopRecording()
    {
        isRecording = false;
        // A second call finds no writer and only updates the status and the log.
        if (writer != null)
        {
            writer.Flush();
            writer.Close();
            writer = null;
        }
        statusText.text = $"保存完了 → {recordPath}";
        Debug.Log($"録画終了・保存完了: {recordPath}");
    }

    void DrawGazeCircle()
    {
    // オーバーレイをクリアしてから注視点を描画
    ClearOverlay();

    // eyeTribe.GazeX/Y はスクリーン座標 → 0–1 に正規化
    int centerX = Mathf.RoundToInt(eyeTribe.GazeX / Screen.width  * texW);
    int centerY = Mathf.RoundToInt((1f - eyeTribe.GazeY / Screen.height) * texH);
    int radius = circleDiameter / 2;

    // Radius 50 and column x = 30 give yExtent = (int)sqrt(2500 - 900) = 40; pixels beyond the
    // texture edge are dropped.
    for (int x = -radius; x <= radius; x++)
    {
        int yExtent = (int)Mathf.Sqrt(radius * radius - x * x);
        for (int y = -yExtent; y <= yExtent; y++)
        {
            int px = centerX + x, py = centerY + y;
            if (0 <= px && px < texW && 0 <= py && py < texH)
                overlayTex.SetPixel(px, py, new Color(1, 0, 0, 0.5f));
        }
    }
    }

    void ClearOverlay()
    {
        var cols = overlayTex.GetPixels();
        for (int i = 0; i < cols.Length; i++) cols[i] = clearColor;
        overlayTex.SetPixels(cols);
    }
    void OnDestroy()
    {
        // シーン終了時に録画中ならファイルを閉じておく
        if (isRecording)
            StopRecording();
    }
}
