/*
 * Shows an action sheet built from the given models and asynchronously returns an integer.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlvoVex.Models.Infrastructure;

namespace AlvoVex.Interfaces
{
    public interface IShowActionSheet
    {
        Task<int> ShowActionSheet(List<ActionSheetModel> actionSheetModels);
    }
}
