/*
 * Stand-in for the engine's web requests (UnityEngine.Networking) and scenes
 * (UnityEngine.SceneManagement). A request is a real HTTP PUT on a background task. When the
 * environment variable WEB_REQUEST_HOST is set (such as http://127.0.0.1:8090), it replaces the
 * scheme and host of every request's URL.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking {
    public class UnityWebRequest {
        private static readonly HttpClient client = new HttpClient();
        private readonly string url;
        private readonly string body;
        private volatile bool done;
        public readonly DownloadHandler downloadHandler = new DownloadHandler();

        private UnityWebRequest(string url, string body) {
            this.url = url;
            this.body = body;
        }

        public bool isDone => done;

        public static UnityWebRequest Put(string uri, string bodyData) {
            return new UnityWebRequest(uri, bodyData);
        }

        /// <summary>
        /// Starts the request; isDone turns true with the reply's text, or with "" when it failed.
        /// </summary>
        public void Send() {
            string host = Environment.GetEnvironmentVariable("WEB_REQUEST_HOST");
            Uri target = string.IsNullOrEmpty(host) ? new Uri(url) : new Uri(new Uri(host), new Uri(url).PathAndQuery);
            Task.Run(async () => {
                try {
                    HttpResponseMessage reply = await client.PutAsync(target, new StringContent(body));
                    downloadHandler.text = await reply.Content.ReadAsStringAsync();
                } catch (Exception) {
                    downloadHandler.text = "";
                }
                done = true;
            });
        }
    }

    public class DownloadHandler {
        public string text = "";
    }
}

namespace UnityEngine.SceneManagement {
    public struct Scene {
        public string name;
    }

    public static class SceneManager {
        private static Scene active = new Scene { name = "Lobby" };

        public static Scene GetActiveScene() {
            return active;
        }

        public static void LoadScene(string sceneName) {
            active = new Scene { name = sceneName };
        }
    }
}
