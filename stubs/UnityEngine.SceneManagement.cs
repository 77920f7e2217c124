// Stand-in for Unity's UnityEngine.SceneManagement: the one scene, built anew by the host.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene();
        }

        public static void LoadSceneAsync(int iBuildIndex)
        {
            Player.LoadSceneAsync();
        }
    }
}
