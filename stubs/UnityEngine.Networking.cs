// Stand-in for UnityEngine.Networking's texture request: reads the file that a file: URI names and
// decodes it with StbImageSharp, so the texture has the image's real size.
using System;
using System.IO;
using StbImageSharp;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError,
        }

        private readonly string _uri;
        internal Texture2D _texture;

        internal UnityWebRequest(string uri)
        {
            _uri = uri;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        // The file is read and decoded at once, so the operation is done when it is handed back.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var image = ImageResult.FromMemory(File.ReadAllBytes(new Uri(_uri).LocalPath), ColorComponents.RedGreenBlueAlpha);
                _texture = new Texture2D(image.Width, image.Height);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = e is IOException ? Result.ConnectionError : Result.DataProcessingError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerTexture
    {
        public static Texture2D GetContent(UnityWebRequest www) => www._texture;
    }
}
