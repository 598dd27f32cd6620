using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zim
{
	/// <summary>
	/// Base of the windows that are built once and shown again and again: a user's close (the
	/// title-bar X or a Close() call) only hides the form, and it closes for real when the
	/// program exits.
	/// </summary>
	public class RecycledBaseForm : Form
	{
		public RecycledBaseForm()
		{
		}

		/// <summary>
		/// Only a UserClosing close is turned into a hide. Every other reason (Application.Exit,
		/// the session ending, the owner closing...) goes through, since cancelling an
		/// ApplicationExitCall close would cancel the program's exit.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!ZimUI.IsExiting && e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
				return;
			}
			base.OnFormClosing(e);
		}
	}
}
