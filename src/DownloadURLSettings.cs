/*
 * Holds seven URL strings, each ending in a slash, as public constants; because they are const,
 * their values are copied into any assembly that uses them when it is compiled.
 */
namespace MyHarmonyLauncher
{
    public class DownloadURLSettings
    {

        public const string Latest_URL = "http://dev-app.builds.example/latest/";
        public const string Stable_URL = "http://dev-app.builds.example/stable/";
        public const string Prod_URL = "https://app.builds.example/prod/";
        public const string TBP_URL = "http://tbp-app.builds.example/prod/";
        public const string PREVIEW_URL = "http://preview-app.builds.example/preview/";
        public const string BETA_URL = "http://dev-app.builds.example/beta/";
        public const string DEBUG_URL = "http://localhost.dev.builds.example/Assets/";
    }


}
