/*
 * Keeps the app running when unfocused, then loads the MainMenu scene once this object starts.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CozyTable.Core
{
    public sealed class GameBootstrap : MonoBehaviour
    {
        void Awake()
        {
            Application.runInBackground = true;
        }

        void Start()
        {
            SceneManager.LoadScene("MainMenu");
        }
    }
}
