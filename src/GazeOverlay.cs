/*
 * Each frame, redraws a half-transparent red disc at the tracker's latest gaze point on a
 * transparent texture. In Start, this texture takes the place of the RawImage's render texture and
 * copies its size, so the image must hold a RenderTexture when Start runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class GazeOverlay : MonoBehaviour
{
    [Header("Eye Tribe TCP コンポーネント")]
    public EyeTribeTCP eyeTribe;

    [Header("オーバーレイ用 RawImage")]
    public RawImage overlayImage;

    [Header("注視点円の直径 (px)")]
    public int diameter = 100;

    private Texture2D overlayTex;
    private int      texW, texH;
    private readonly Color clearColor = new Color(0, 0, 0, 0);

    void Start()
    {
        var rt = overlayImage.texture as RenderTexture;
        texW = rt.width;
        texH = rt.height;
        overlayTex = new Texture2D(texW, texH, TextureFormat.RGBA32, false);
        overlayImage.texture = overlayTex;
        Clear();
        overlayTex.Apply();
    }

    void Update()
    {
        Clear();

        // eyeTribe.GazeX/Y はスクリーン座標 → 0–1 に正規化
        int cx = Mathf.RoundToInt(eyeTribe.GazeX / Screen.width  * texW);
        // Screen pixels scale to texture pixels, and y flips because texture rows count from the
        // bottom: with a 1920x1080 screen, a 1280x720 texture and gaze (960, 270), cx = 640 and cy
        // = round(0.75 * 720) = 540.
        int cy = Mathf.RoundToInt((1f - eyeTribe.GazeY / Screen.height) * texH);
        DrawCircle(cx, cy);

        overlayTex.Apply();
    }

    void Clear()
    {
        var cols = overlayTex.GetPixels();
        // Clear only changes pixels in memory; the single Apply in Update uploads the cleared
        // texture and the disc together.
        for (int i = 0; i < cols.Length; i++) cols[i] = clearColor;
        overlayTex.SetPixels(cols);
    }

    void DrawCircle(int cx, int cy)
    {
        int r = diameter / 2;
        for (int x = -r; x <= r; x++)
        {
            int yExtent = (int)Mathf.Sqrt(r * r - x * x);
            for (int y = -yExtent; y <= yExtent; y++)
            {
                int px = cx + x, py = cy + y;
                if (0 <= px && px < texW && 0 <= py && py < texH)
                    overlayTex.SetPixel(px, py, new Color(1, 0, 0, 0.5f));
            }
        }
    }
}
