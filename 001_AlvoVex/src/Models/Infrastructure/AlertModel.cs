/*
 * Data for an alert dialog: text, title, button labels, optional formatted text and command, plus
 * a Mode and an AlertyType that both start at Default. Both constructors leave
 * CloseWhenBackgroundIsClicked true, because the text constructor chains to the parameterless one.
 * DisableBackButton can be set only inside this assembly.
 */
using Xamarin.Forms;

namespace AlvoVex.Models.Infrastructure
{
	public class AlertModel
	{
		public AlertModel()
		{
			CloseWhenBackgroundIsClicked = true;
		}

        public AlertModel(string text, string title = null) : this()
		{
			Text = text;
			Title = title;
		}

        public string Text { get; set; }

        public string Title { get; set; }

		public string Button1Text { get; set; }

		public string Button2Text { get; set; }

		public FormattedString FormattedString { get; set; }

		public Command Command { get; set; }

		public bool CloseWhenBackgroundIsClicked { get; set; }

		public bool DisableBackButton { get; internal set; }

		public enum AlertyType
		{
			Default,
			RealmError,
			LogInRequired,
			YouHaveBeenLoggedOut,
			SubscriptionExpired
		}

		public enum ModeType
		{
			Default,
			Single
		}

		public ModeType Mode { get; set; } = ModeType.Default;

		public AlertyType Type { get; set; } = AlertyType.Default;
	}
}
