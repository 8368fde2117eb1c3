/*
 * Reads and writes a graph theme setting through an injected persistence manager; SetTheme only
 * ever stores "Dark" or "Light".
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class ThemeManager
    {
        private readonly IPersistenceManager _manager;

        public ThemeManager(IPersistenceManager manager)
        {
            _manager = manager;
        }

        public string GetTheme()
        {
            // The inner ColorTheme lookup always runs first, and its result is the third argument
            // to the GraphTheme lookup.
            return _manager.Get("Options", "GraphTheme", _manager.Get("Options", "ColorTheme", "Dark"));
        }

        public void SetTheme(string theme)
        {
            // Comparison is case-sensitive, so null, "dark" or any other value is stored as
            // "Dark".
            if (theme != "Dark" && theme != "Light")
                theme = "Dark";
            _manager.Set("Options", "GraphTheme", theme);
        }
    }
}
