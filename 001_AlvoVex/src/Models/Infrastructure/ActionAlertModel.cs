/*
 * An alert with confirm and cancel callbacks and button texts; text and title go to AlertModel,
 * and the labels default to Cancel and Ok.
 */
using System;

namespace AlvoVex.Models.Infrastructure
{
	public class ActionAlertModel : AlertModel
	{
        public ActionAlertModel(Action action, string text, string title = null, string cancelText = "Cancel", string confirmText = "Ok", Action cancelAction = null) : base(text, title)
        {
            Action = action;
            CancelAction = cancelAction;
            CancelText = cancelText;
            AcceptText = confirmText;
        }

        public Action Action { get; set; }
		public Action CancelAction { get; set; }
		public string CancelText { get; set; }
		public string AcceptText { get; set; }
	}
}
