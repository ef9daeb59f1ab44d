using System;
using System.IO;
using RalteVio.Shared;
using Newtonsoft.Json;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Файл профиля: profile.json в папке профиля.
    /// </summary>
    public sealed class ProfileData
    {
        [JsonProperty("device_id")] public string DeviceId;
        [JsonProperty("display_name")] public string DisplayName;
        [JsonProperty("access_token")] public string AccessToken;
        [JsonProperty("user_id")] public string UserId;
        [JsonProperty("home_id")] public string HomeId;
        [JsonProperty("backend_url")] public string BackendUrl;
        [JsonProperty("last_server")] public string LastServer;
        [JsonProperty("creator_shown")] public bool CreatorShown;
        [JsonProperty("onboarded")] public bool Onboarded;
        [JsonProperty("auth_provider")] public string AuthProvider;
    }

    public sealed class ProfileStore
    {
        private readonly string path;
        public ProfileData Data { get; private set; }

        public ProfileStore(string directory)
        {
            path = Path.Combine(directory, "profile.json");
            Load();
        }

        private void Load()
        {
            Data = null;
            var readFailed = false;
            try
            {
                if (File.Exists(path))
                    Data = CozyJson.TryDeserialize<ProfileData>(File.ReadAllText(path));
            }
            catch (Exception error)
            {
                readFailed = true;
                Debug.LogWarning("[Cozy] profile.json не прочитан: " + error.Message);
            }
            if (Data == null) Data = new ProfileData();
            if (string.IsNullOrEmpty(Data.DeviceId))
            {
                // A device id is generated once and saved at once, so it stays the same across
                // launches as long as the save succeeds. A corrupt or missing file resets every
                // field, including a fresh id; a file that could not be read is not overwritten.
                Data.DeviceId = Guid.NewGuid().ToString("N");
                if (!readFailed) Save();
            }
        }

        public void Save()
        {
            try
            {
                // Writing to .tmp first means a failed write leaves the old profile.json intact.
                // The delete followed by the move is not atomic, so a crash between them leaves
                // only the .tmp file.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(Data, Formatting.Indented, CozyJson.Settings));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception error)
            {
                Debug.LogWarning("[Cozy] profile.json не сохранён: " + error.Message);
            }
        }

        /// <summary>Забыть токен доступа и сохранить профиль.</summary>
        public void ClearToken()
        {
            Data.AccessToken = null;
            Save();
        }
    }
}
