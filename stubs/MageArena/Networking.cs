// Stand-in for Unity's UnityEngine.Networking: web requests for an audio clip, which here read a
// local WAV file that a file URI names. Not Unity's code.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        internal AudioClip audioClip;

        internal UnityWebRequest(string uri) { this.uri = uri; }

        public Result result { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(uri).LocalPath;
            if (!File.Exists(path))
                result = Result.ConnectionError;
            else
                result = (audioClip = ReadWav(File.ReadAllBytes(path))) ? Result.Success : Result.DataProcessingError;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        // A clip as long as the data chunk lasts at the fmt chunk's byte rate; null for any other file.
        private static AudioClip ReadWav(byte[] bytes)
        {
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                return null;
            int byteRate = 0;
            for (int at = 12; at + 8 <= bytes.Length;)
            {
                string chunk = Encoding.ASCII.GetString(bytes, at, 4);
                int size = BitConverter.ToInt32(bytes, at + 4);
                if (size < 0) return null;
                if (chunk == "fmt " && at + 20 <= bytes.Length) byteRate = BitConverter.ToInt32(bytes, at + 16);
                if (chunk == "data" && byteRate > 0) return new AudioClip { length = (float)size / byteRate };
                at += 8 + size + (size & 1);
            }
            return null;
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.audioClip;
    }
}
