using SPARTA.DataStructure;
using System.IO;
using UnityEngine;

namespace SPARTA.Managers {
    public static class ProfileManager {
        public static ProfileData _activeProfile;
    }

    public class Manager : MonoBehaviour {
        public static Manager instance;

        string ProfilePath => Path.Combine(Application.persistentDataPath, "profile.json");

        private void Awake() {
            instance = this;
            ProfileManager._activeProfile = File.Exists(ProfilePath) ? JsonUtility.FromJson<ProfileData>(File.ReadAllText(ProfilePath)) : new ProfileData();
        }

        public void func_saveProfileToJsonFile() {
            File.WriteAllText(ProfilePath, JsonUtility.ToJson(ProfileManager._activeProfile));
        }
    }
}
