/*
 * Closes every modal page, starting at the top of the stack and then moving down to each parent
 * page's navigation until no modal is left.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace AlvoVex.Extensions
{
    public static class ModalHelper
    {
        public static async Task UnwindModalStackToRoot(this INavigation navigation, bool showAllPopsAnimated = false)
        {
            var animated = true;
            // If more than one modal is open, the pops run without animation unless
            // showAllPopsAnimated is set. With three modals and the default, all three pops are
            // instant.
            if (navigation.ModalStack.Count > 1 && !showAllPopsAnimated)
            {
                animated = false;
            }

            while (navigation != null && navigation.ModalStack.Count > 0)
            {
                // The page below the top is saved before the pop, because the loop then goes on
                // from its Navigation. With one modal there is no parent, so the loop ends.
                Page parentPage;
                if (navigation.ModalStack.Count > 1)
                    parentPage = navigation.ModalStack[navigation.ModalStack.Count - 2];
                else
                    parentPage = null;
                await navigation.PopModalAsync(animated);

                navigation = parentPage?.Navigation;
            }

        }
    }
}
