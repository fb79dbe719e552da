/*
 * Shows the tablet book shelf, bound to a ShelfViewModel, and sizes its book cards to the page. On
 * each size change it picks the number of grid columns, works out a card height and pushes it to
 * every book view model. Books added later get the stored height through the collection-changed
 * handler. App-wide delete-offline, sign-out and resume messages are forwarded to the view model,
 * and OnSignOut drops those subscriptions along with each book's. A canvas handler paints a
 * translucent corner triangle.
 */
using AlvoVex.Interfaces;
using AlvoVex.ViewModels;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace AlvoVex.Views.TabletViews
{
    public partial class TabletShelfPage : OfflineLabelBasePage, IOpenBookPage
    {
		ShelfViewModel viewModel;

		double height;
		double width;
		double cardHeight;

		protected override Controls.AppIsOfflineBar OfflineLabelControl => OfflineLabel;

		public TabletShelfPage()
        {
            InitializeComponent();

            viewModel = new ShelfViewModel(Navigation, true);

            BindingContext = viewModel;

			// Needed so books loaded after the first layout still receive the current card height.
			viewModel.BooksSource.CollectionChanged += BooksSourceCollectionChanged;

            MessagingCenter.Subscribe<object>(this, "DeleteOfflineContentKey", async (obj) =>
            {
                await viewModel.DeleteAllOfflineContent();
            });

            MessagingCenter.Subscribe<object>(this, "SignOutKey", (obj) =>
            {
                OnSignOut();
            });

            MessagingCenter.Subscribe<object>(this, "OnAppResumeKey", (obj) =>
            {
                viewModel.OnAppResume();
            });

            InitOfflineLabelVisibility();
        }

		public void OnSignOut()
		{
            Unsubscribe();

            MessagingCenter.Unsubscribe<object>(this, "DeleteOfflineContentKey");
            MessagingCenter.Unsubscribe<object>(this, "SignOutKey");
            MessagingCenter.Unsubscribe<object>(this, "OnAppResumeKey");

            // Each book releases its own subscriptions as well, not just the page.
            foreach (var book in viewModel.BooksSource)
            {
                book.Unsubscribe();
            }
        }

        protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

            // Repeated calls with unchanged dimensions skip the column and height recalculation
            // and the forced layout.
            if (this.height != height || this.width != width)
            {
                this.height = height;
                this.width = width;

                int span = width > height ? 4 : 3;
                GridLayout.Span = span;

                // For example, 1200x800 gives 4 columns and 1200/4*1.8 = 540; 800x1200 gives 3
                // columns and 800/3*1.8 = 480.
                cardHeight = width / span * 1.8;

                foreach (var book in viewModel.BooksSource)
                {
                    book.CardHeight = cardHeight;
                }

                ForceLayout();
            }
		}

		void BooksSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e?.NewItems != null)
			{
				foreach (var book in e.NewItems)
				{
					if (book is BookItemViewModel bookViewModel)
					{
                        // Until the first size allocation this field is still 0, but
                        // OnSizeAllocated later overwrites every book's height.
                        bookViewModel.CardHeight = cardHeight;
					}
				}
			}

			ForceLayout();
		}

        void OnPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKCanvas canvas = args.Surface.Canvas;

            canvas.Clear();

            // Lower Right triangle
            SKPaint trianglePaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.StrokeAndFill,
                Color = new SKColor(0, 0, 0, 150)
            };

            SKPath path = new SKPath
            {
                FillType = SKPathFillType.EvenOdd
            };
            // The vertices are the bottom-right, top-right and bottom-left pixel corners, so the
            // fill covers the half below the diagonal.
            path.MoveTo(info.Width, info.Height);
            path.LineTo(info.Width, 0);
            path.LineTo(0, info.Height);
            path.LineTo(info.Width, info.Height);
            path.Close();

            canvas.DrawPath(path, trianglePaint);
        }

        public void OpenBook(long bookId)
        {
            viewModel.ReadBook(bookId);
        }
    }
}
