/*
 * Subclasses Entry without adding any state or behaviour of its own.
 */
using Xamarin.Forms;

namespace AlvoVex.Controls
{
    public class UnderlinelessEntry : Entry
    {
        public UnderlinelessEntry()
        {
        }
    }
}
