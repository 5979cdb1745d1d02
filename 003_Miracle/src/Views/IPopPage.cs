/*
 * Contract with a single PopPage action that takes no arguments and returns nothing.
 */
namespace Miracle.Views
{
    public interface IPopPage
    {
        void PopPage();
    }
}
