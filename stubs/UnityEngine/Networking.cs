// Stand-in for the Unity engine: UnityWebRequest and its download handlers (file:// only; no network).
using System;
using System.IO;

namespace UnityEngine.Networking;

public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError }

    private UnityWebRequestAsyncOperation operation;

    public UnityWebRequest(string url) => this.url = url;

    public string url { get; set; }
    public Result result { get; private set; } = Result.InProgress;
    public string error { get; private set; }
    public DownloadHandler downloadHandler { get; set; }

    // Completes on a later frame: reads a file:// URI, fails on anything else.
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; requests cannot be reused.");
        operation = new UnityWebRequestAsyncOperation();
        EngineLoop.pendingOperations.Add((Time.frameCount, Finish));
        return operation;
    }

    private void Finish()
    {
        result = Result.ConnectionError;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsFile)
            error = "Cannot connect to destination host: no network in the stand-in (" + url + ")";
        else if (!File.Exists(uri.LocalPath))
            error = "Cannot connect to destination host: " + uri.LocalPath;
        else
        {
            try
            {
                downloadHandler?.Receive(File.ReadAllBytes(uri.LocalPath), uri.LocalPath);
                result = Result.Success;
            }
            catch (Exception e) { error = "Cannot read " + uri.LocalPath + ": " + e.Message; }
        }
        operation.Complete();
    }

    public void Dispose() => downloadHandler?.Dispose();
}

public class DownloadHandler : IDisposable
{
    internal virtual void Receive(byte[] bytes, string path) { }
    public virtual void Dispose() { }
}

public sealed class DownloadHandlerAudioClip : DownloadHandler
{
    /// <summary>
    /// Both arguments are ignored here, whereas Unity uses the audio type to decode the downloaded
    /// file.
    /// </summary>
    public DownloadHandlerAudioClip(string url, AudioType audioType) { }

    public AudioClip audioClip { get; private set; }

    // No decoding: a clip named after the file.
    internal override void Receive(byte[] bytes, string path)
    {
        // The clip gets bytes.Length / 2 mono samples at 44100 Hz, with at least one sample, so an
        // 88200-byte file of any format gives a one-second clip, whereas Unity's clip length comes
        // from the decoded audio.
        audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), Math.Max(1, bytes.Length / 2), 1, 44100, false);
    }

    public static AudioClip GetContent(UnityWebRequest www) =>
        www.result == UnityWebRequest.Result.Success ? (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip : null;
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
        new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
}
