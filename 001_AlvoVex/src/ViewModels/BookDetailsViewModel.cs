/*
 * Builds the details screen for one stored book by reusing the list-item view model, with no-op
 * callbacks in place of the action-sheet, delete and pause/resume actions. The factory loads the
 * book from the database and returns null when it cannot be found. The commands open the reader
 * through the inherited ReadBook and close the modal page.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using AlvoVex.Models.RealmModels;
using AlvoVex.Services.Interfaces;
using AlvoVex.Resources;

namespace AlvoVex.ViewModels
{
    /// <summary>
    /// Represents VM for the book details Page
    /// </summary>
    public class BookDetailsViewModel : BookItemViewModel
    {
        private ICommand _readNowCommand;
        private ICommand _backToShelfCommand;

        public static BookDetailsViewModel GetBookDetailsViewModel(INavigation navigation, string id)
        {
            var bookService = DependencyService.Resolve<IBookService>();
            var bookModel = bookService?.GetBookFromDatabase(id);

            // Also reached when IBookService did not resolve, because of the null-conditional call
            // above.
            if (bookModel == null)
            {
                return null;
            }

            return new BookDetailsViewModel(navigation, bookModel);
        }

        public BookDetailsViewModel(INavigation navigation, BookRealmModel bookDTO)
            : base(bookDTO,
                   (_) => { },
                   (_) => { },
                   (_, bo) => { })
        {
            _navigation = navigation;
            PageTitle = StringResources.Details;

            // Overwrites the values the base constructor generated: the author appears without the
            // prefix, and the access date is on two lines without the offline warning.
            AuthorsDisplayString = bookDTO.Author;
            AccessDisplayString = GenerateAccessTimeString(isTwoLine: true);
        }

        /// <summary>
        /// The model of the description of the book
        /// </summary>
        public string Description
        {
            get
            {
                return this.BookModel.Description;
            }
        }

        /// <summary>
        /// The command to Read Book now
        /// </summary>
        public ICommand ReadNowCommand
        {
            get
            {
                // Created once on first read and cached, so bindings always get the same command
                // instance.
                return _readNowCommand ?? (_readNowCommand = new Command(() =>
                {
                    ReadBook(_navigation);
                }));
            }
        }

        /// <summary>
        /// The command to pop to the book shelf view model 
        /// </summary>
        public ICommand BackToShelfCommand
        {
            get
            {
                return _backToShelfCommand ?? (_backToShelfCommand = new Command(async () =>
                {
                    await _navigation.PopModalAsync();
                }));
            }
        }
    }
}
