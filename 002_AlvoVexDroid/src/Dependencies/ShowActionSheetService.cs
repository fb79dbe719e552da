/*
 * Shows an ActionSheetDialog through the main activity's fragment manager and turns its callback
 * into an awaitable result, returning a Task<int> that completes with whatever value the dialog
 * reports.
 */
using Xamarin.Forms;
using AlvoVex.Interfaces;
using System.Collections.Generic;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Droid.Dependencies;
using AlvoVex.Droid.Views;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Android;

[assembly: Dependency(typeof(ShowActionSheetService))]
namespace AlvoVex.Droid.Dependencies
{
    public class ShowActionSheetService : IShowActionSheet
    {
        public Task<int> ShowActionSheet(List<ActionSheetModel> actionSheetModels)
        {
            var tcs = new TaskCompletionSource<int>();
            var dialog = new ActionSheetDialog(actionSheetModels, (value) =>
            {
                // Until the dialog invokes this callback the returned task stays pending; the
                // value it passes becomes the task's result.
                tcs.SetResult(value);
            });
            dialog.Show(MainActivity.Context.GetFragmentManager(), "ActionSheetDialog");
            
            return tcs.Task;
        }
    }
}
