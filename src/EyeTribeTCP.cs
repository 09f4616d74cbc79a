/*
 * Connects over TCP to a gaze tracker server on the local machine, asks it to push frames, and
 * keeps the latest gaze point in public fields that other components read each frame. Start calls
 * Connect, which on success starts two background threads: one sends a heartbeat every 250 ms, the
 * other reads newline-terminated JSON messages and copies each frame's average point, fixation
 * flag and tracking bit into GazeX, GazeY, IsFixated and IsTracking. The running flag is set
 * before either thread starts and cleared in OnDestroy, and it ends both loops.
 */
using UnityEngine;
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Text;

/// <summary>
/// Avg, Frame, Values and TrackerMessage mirror only the nested path values.frame.avg that
/// ReceiveLoop reads; JsonUtility ignores any other fields in a message.
/// </summary>
[Serializable]
public class Avg
{
    public float x;
    public float y;
}

[Serializable]
public class Frame
{
    public Avg avg;
    public bool fix;
    public int state;
}

[Serializable]
public class Values
{
    public Frame frame;
}

[Serializable]
public class TrackerMessage
{
    public Values values;
}

public class EyeTribeTCP : MonoBehaviour
{
    private const string HOST = "127.0.0.1";
    private const int    PORT = 6555;
    private const string REQ_PUSH      = "{\"category\":\"tracker\",\"request\":\"set\",\"values\":{\"push\":true,\"version\":1}}\n";
    private const string REQ_HEARTBEAT = "{\"category\":\"heartbeat\",\"request\":null}\n";

    private TcpClient    client;
    private NetworkStream stream;
    private StreamReader  reader;
    private Thread       heartbeatThread;
    private Thread       receiveThread;
    private bool         running;

    [Header("=== Gaze Data (Read-Only) ===")]
    [Tooltip("現在の注視座標X")]
    public float GazeX;
    [Tooltip("現在の注視座標Y")]
    public float GazeY;
    [Tooltip("現在の注視固定状態")]
    public bool  IsFixated;
    [Tooltip("現在のトラッキング状態")]
    public bool  IsTracking;
    [Tooltip("デバッグモード")]
    public bool IsDebugmode;

    void Start()
    {
        Connect();
    }

    void Connect()
    {
        try
        {
            // The constructor connects synchronously; if it throws, the catch below logs it, no
            // thread starts and the gaze fields keep their defaults.
            client = new TcpClient(HOST, PORT);
            stream = client.GetStream();
            reader = new StreamReader(stream);

            // The push request is written before the heartbeat thread exists, so it always goes
            // out before any heartbeat.
            Send(REQ_PUSH);

            running = true;

            // ─── heartbeat 専用スレッド ───
            heartbeatThread = new Thread(() =>
            {
                while (running && stream != null)
                {
                    Send(REQ_HEARTBEAT);
                    Thread.Sleep(250);
                }
            });
            heartbeatThread.IsBackground = true;
            heartbeatThread.Start();

            // ─── 受信専用スレッド ───
            receiveThread = new Thread(ReceiveLoop);
            receiveThread.IsBackground = true;
            receiveThread.Start();

            Debug.Log("EyeTribe: 接続完了し、スレッドを開始しました。");
        }
        catch (Exception ex)
        {
            Debug.LogError("EyeTribe 接続失敗: " + ex.Message);
        }
    }

    void Send(string message)
    {
        // Send runs on the calling thread, both from Connect and from the heartbeat thread; write
        // failures are logged and swallowed, so the heartbeat loop keeps going until running is
        // cleared.
        if (stream == null) return;
        try
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            stream.Write(data, 0, data.Length);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Send エラー: " + ex.Message);
        }
    }

    void ReceiveLoop()
    {
        try
        {
            while (running && reader != null)
            {
                // Blocks until a line arrives; returns null at end of stream, when the server has
                // closed the connection and no more lines can come.
                string line = reader.ReadLine();
                if (line == null) break;
                if (!string.IsNullOrEmpty(line))
                {
                    try
                    {
                        TrackerMessage msg = JsonUtility.FromJson<TrackerMessage>(line);
                        if (msg?.values?.frame != null)
                        {
                            var f = msg.values.frame;
                            GazeX     = f.avg.x;
                            GazeY     = f.avg.y;
                            IsFixated = f.fix;
                            // Only bit 0 of state is tested: state 3 gives 3 & 1 = 1, so tracking
                            // is true; state 4 gives 0, so it is false.
                            IsTracking= (f.state & 1) != 0;
                            if (IsDebugmode){
                                Debug.Log($"x={GazeX:F3}, y={GazeY:F3}, fix={IsFixated}, tracking={IsTracking}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("JSON 解析エラー: " + ex.Message + " | raw: " + line);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("ReceiveLoop 終了: " + ex.Message);
        }
    }

    void OnDestroy()
    {
        // Clearing running first lets both loops exit, and each join waits at most 500 ms; closing
        // the reader, stream and client afterwards also makes a ReadLine still blocked on the
        // socket return or throw, which ends ReceiveLoop.
        running = false;
        heartbeatThread?.Join(500);
        receiveThread?.Join(500);
        reader?.Close();
        stream?.Close();
        client?.Close();
        Debug.Log("EyeTribe: 接続を閉じました。");
    }
}
