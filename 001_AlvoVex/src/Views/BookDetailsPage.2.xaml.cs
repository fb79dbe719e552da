using System.Collections.Generic;
using AlvoVex.Base.ViewModel;
using AlvoVex.Controls;

namespace AlvoVex.Views
{
    public partial class BookDetailsPage : OfflineLabelBasePage
    {
        // ReSharper disable once UnusedMember.Local
        static List<string> _dynamicStyles = new List<string>
        {
            "PageWrapper", "ImageDimmensions", "BookNoOfflineWrapper", "BookNoOfflineLabelFrame", "BookNoOfflineLabel", "BookNoOfflineIcon", "BookTitle", "BookAuthors", "BookAvailability", "BookReadNow", "BookHeader", "BookDetails", "Separator"
        };
    }
}
