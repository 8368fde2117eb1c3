/*
 * Registers page types under string keys and moves between pages by key, with back navigation and
 * optional parameters.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface INavigationService
    {
        string CurrentPageKey { get; }

        void Configure(string pageKey, Type pageType);

        void GoBack();

        void Initialize();

        void NavigateTo(string pageKey, params object[] parameter);
    }
}
