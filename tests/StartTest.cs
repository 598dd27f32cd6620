using System;
using System.IO;
using System.Windows.Forms;
using jabber;
using jabber.protocol.client;
using Xunit;
using Zim;

namespace Zim.Tests
{
	public class StartTest
	{
		/// <summary>
		/// The first start asks for the login; an empty user is refused with an error box and the
		/// program goes on, offline; Tools > Login signs in; the tray menu opens every window; a
		/// presence chosen is seen by bob; Exit ends Main, deletes the managed temp files and disposes the tray icon.
		/// </summary>
		[Fact, Trait("Run", "Start")]
		public void StartsSignsInOpensEveryWindowAndExits()
		{
			Harness.Start(true);
			Assert.Equal("alice", Harness.Session.Storage.GetPref("jabber.user"));
			using (Bob bob = new Bob())
			{
				Contacts.AddAndApprove(bob);
				Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Presence"), Harness.T("Presence-Away")));
				Harness.WaitFor(() => bob.Presences.Contains("alice@localhost available away"));
				Assert.Equal(ZimSession.Presence.Away, Harness.Session.CurrentPresence);

				Harness.OnUI(() =>
				{
					Harness.ClickMenu(Harness.T("Queue-Title"));
					Harness.ClickMenu(Harness.T("Menu-Zim-Downloads"));
					Harness.ClickMenu(Harness.T("Menu-Zim-History"));
					Harness.ClickMenu(Harness.T("Menu-Chat"), Harness.T("Menu-Send-Message"));
					Harness.ClickMenu(Harness.T("Menu-Help"), Harness.T("Menu-About"));
					Harness.ClickMenu(Harness.T("Menu-Tools"), Harness.T("Menu-Sound"));
					Harness.ClickMenu(Harness.T("Menu-Tools"), Harness.T("Menu-Contacts"));
				});
				Harness.WaitFor(() => Harness.FindForm<RolodexUI>() != null && Harness.FindForm<ZimProgress>() != null
					&& Harness.FindForm<ZimHistory>() != null && Harness.FindForm<SendMessageForm>() != null
					&& Harness.FindForm<About>() != null && Harness.FindForm<SoundForm>() != null
					&& Harness.FindForm<ContactsForm>() != null);
				Harness.Post(() => Harness.ClickMenu(Harness.T("Menu-Tools"), Harness.T("Menu-Login")));
				WebCredentialsDialog login = Harness.WaitForForm<WebCredentialsDialog>();
				Harness.OnUI(() => Harness.Click(login, "btnCancel"));
				// Exit is asked once the dialog's own message loop has ended, as a user would.
				Harness.WaitFor(() => !login.Modal);

				string vault = (string) Harness.Field(Harness.Session.Storage, "tempVault");
				Assert.True(Directory.Exists(vault));
				Harness.Post(() => Harness.ClickMenu(Harness.T("Menu-Exit")));
				Assert.True(Harness.MainThread.Join(20000), "Main did not return");
				Assert.False(Directory.Exists(vault));
				// The tray icon is disposed while the program ends, not by its finalizer after X has gone.
				Assert.Null(Harness.Field(Harness.Field(Harness.Session.UI, "notifyIcon"), "notifyIcon"));
				Harness.WaitFor(() => bob.Presences.Contains("alice@localhost unavailable "));
			}
		}
	}
}
