/*
 * Lets a page open a book given its numeric identifier.
 */
namespace AlvoVex.Interfaces
{
    public interface IOpenBookPage
    {
        void OpenBook(long bookId);
    }
}
