/*
 * Tests the other tools of the tray menu against the running session. These are chat both ways
 * with the Bob client, the send-message form that posts to a local WebServer, the sound form's
 * interval and mute preferences, the language chooser, help and about, and LanguageSettings read
 * straight from the install folder. Forms are opened through Harness.ClickMenu with translated
 * labels and found with WaitForForm. Private handlers are invoked through reflection where a
 * control event is needed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zim;

namespace Zim.Tests
{
	[Collection("Program")]
	public class Tools
	{
		[Fact]
		public void ChatGoesBothWaysAndTheChatMenuListsOpenChats()
		{
			using (Bob bob = new Bob())
			{
				bob.Client.Message("alice@localhost", "hello alice");
				ChatForm chat = null;
				Harness.WaitFor(() => (chat = Harness.FindForm<ChatForm>()) != null && Harness.Find(chat, "txtLog").Text.Contains("bob: hello alice"));
				Harness.OnUI(() =>
				{
					Harness.Find(chat, "txtMessage").Text = "hello bob";
					Harness.Click(chat, "btnSend");
				});
				Harness.WaitFor(() => bob.Messages.Contains("alice@localhost: hello bob"));
				Assert.Contains("Me: hello bob", Harness.OnUI(() => Harness.Find(chat, "txtLog").Text));
				Assert.Contains("bob@localhost", ChatForm.GetChatters());
				// The form is closed, ShowChatForm is called for the same address, and only then
				// is the old form disposed. The Chat menu must still list the address and open a
				// form whose JID is that address.
				Harness.OnUI(() =>
				{
					chat.Close();
					Harness.Session.ShowChatForm("bob@localhost");
					chat.Dispose();
				});
				Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Chat"), "bob@localhost"));
				Assert.Equal("bob@localhost", Harness.OnUI(() => Harness.FindForm<ChatForm>().JID));
			}
		}

		/// <summary>
		/// The form is sent once with a URL and once with plain text, and both texts must reach the
		/// Bob client unchanged. The URL must also lead to a POST to its page that names the
		/// recipient as notifier.
		/// </summary>
		[Fact]
		public void SendMessagePostsToTheNotifierThenSendsTheUrlAndPlainText()
		{
			using (Bob bob = new Bob())
			using (WebServer web = new WebServer())
			{
				web.Handler = c => WebServer.Send(c, "noted");
				string url = web.Root + "notify.html";
				foreach (string text in new string[] { url, "not a url" })
				{
					Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Chat"), Harness.T("Menu-Send-Message")));
					SendMessageForm form = Harness.WaitForForm<SendMessageForm>();
					Harness.OnUI(() =>
					{
						Harness.Find(form, "cmbTo").Text = "bob";
						Harness.Find(form, "txtURL").Text = text;
						Harness.Click(form, "btnSend");
					});
					Harness.WaitFor(() => bob.Messages.Contains("alice@localhost: " + text));
				}
				Assert.Contains(web.Requests.ToArray(), r => ((string) r).StartsWith("POST /notify.html notifier=bob "));
			}
		}

		[Fact]
		public void TheSoundFormKeepsIntervalAndMuteForTheAlert()
		{
			Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Tools"), Harness.T("Menu-Sound")));
			SoundForm sound = Harness.WaitForForm<SoundForm>();
			// Setting a TrackBar's Value does not raise Scroll, so trackbar_Scroll is invoked by
			// hand to store the value. The interval must then be kept both as a preference and on
			// the UI.
			Harness.OnUI(() =>
			{
				((TrackBar) Harness.Find(sound, "trackbar")).Value = 3;
				typeof(SoundForm).GetMethod("trackbar_Scroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sound, new object[] { null, EventArgs.Empty });
				((CheckBox) Harness.Find(sound, "cbxMute")).Checked = false;
				sound.Close();
			});
			Assert.Equal(3, Harness.Session.Storage.GetIntPref("soundInterval"));
			Assert.Equal(3, Harness.OnUI(() => Harness.Session.UI.SoundInterval));

			Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Tools"), Harness.T("Menu-Sound")));
			sound = Harness.WaitForForm<SoundForm>();
			// Checking mute makes the UI's interval 0. The mute preference is reset afterwards so
			// later tests start unmuted.
			Harness.OnUI(() =>
			{
				((CheckBox) Harness.Find(sound, "cbxMute")).Checked = true;
				sound.Close();
			});
			Assert.Equal(0, Harness.OnUI(() => Harness.Session.UI.SoundInterval));
			Harness.OnUI(() => Harness.Session.Storage.SetPref("soundMuted", 0));
		}

		/// <summary>
		/// ChooseLanguage is posted because it shows a chooser that must be answered. Only the row
		/// whose text matches is selected, OK is clicked, and the message box shown afterwards must
		/// carry the expected text.
		/// </summary>
		private static void choose(string language, string message)
		{
			Harness.Post(() => Harness.Session.UI.ChooseLanguage());
			LanguageChooser chooser = Harness.WaitForForm<LanguageChooser>();
			Harness.OnUI(() =>
			{
				foreach (ListViewItem item in ((ListView) Harness.Find(chooser, "lvLanguages")).Items)
					item.Selected = item.Text == language;
				Harness.Click(chooser, "btnOK");
			});
			Assert.Equal(message, Harness.AnswerMessageBox("OK"));
		}

		[Fact]
		public void ALanguageChosenTranslatesTheTrayMenuAndIsKept()
		{
			// After the switch to French, the tray menu is clicked with the French labels
			// themselves. The sound form it opens is then closed through Invoke, and English is
			// restored at the end.
			choose("Français", "Les autres fenêtres changent de langue après un redémarrage de Zim.");
			Assert.Equal("French", Harness.Session.Storage.GetPref("language"));
			Harness.OnUI(() => Harness.ClickMenu("Outils", "Son"));
			Harness.WaitForForm<SoundForm>().Invoke(new Action(() => Harness.FindForm<SoundForm>().Close()));
			choose("English", "The other windows change language after a restart of Zim.");
			Assert.Equal("English", Harness.Session.Storage.GetPref("language"));
		}

		[Fact]
		public void HelpOpensThePageOfTheLanguageAndAboutShowsNameAndVersion()
		{
			// Help must open the English page from the install path, as the text at Harness.Opened
			// shows.
			Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Help"), Harness.T("Menu-Open-Help")));
			Harness.WaitFor(() => File.ReadAllText(Harness.Opened).Contains(Path.Combine(ZimConfig.Instance.InstallPath, "help_en.html")));
			Harness.OnUI(() => Harness.ClickMenu(Harness.T("Menu-Help"), Harness.T("Menu-About")));
			About about = Harness.WaitForForm<About>();
			Assert.Equal("Zim", Harness.OnUI(() => Harness.Find(about, "lblProduct").Text));
			Assert.Equal("Version 1.0.0.0", Harness.OnUI(() => Harness.Find(about, "lblVersion").Text));
		}

		/// <summary>
		/// With no match and no default, TranslationFor returns the key followed by #None; with a
		/// default, it returns the default. An empty language name falls back to English. An
		/// unknown one, German here, finds no strings and shows the unknown flag.
		/// </summary>
		[Fact]
		public void LanguageSettingsReadLocalizationXml()
		{
			string dir = ZimConfig.Instance.InstallPath;
			LanguageSettings french = new LanguageSettings(dir, "French");
			Assert.Equal("Quitter", french.TranslationFor("Menu-Exit"));
			Assert.Equal(new object[] { "English", "French" }, french.AvailableLanguages.ToArray());
			Assert.Equal("flag_fr.png", french.CurrentFlagPath);

			LanguageSettings first = new LanguageSettings(dir, "");
			Assert.Equal("English", first.CurrentLanguage);
			Assert.Equal("Exit", first.TranslationFor("Menu-Exit"));
			Assert.Equal("No-Such-Key#None", first.TranslationFor("No-Such-Key"));
			Assert.Equal("g", first.TranslationFor("No-Such-Key", "g"));

			LanguageSettings none = new LanguageSettings(dir, "German");
			Assert.Equal("Menu-Exit#None", none.TranslationFor("Menu-Exit"));
			Assert.Equal("Exit", none.TranslationFor("Menu-Exit", "Exit"));
			Assert.Equal(none.UnknownFlagPath, none.CurrentFlagPath);

			// A folder relative to the working one: the unknown flag's path is resolved once.
			Directory.CreateDirectory("relative-lang");
			// Copies the two files the settings read into a folder named relative to the working
			// directory. The unknown flag path must still match, and CurrentFlagImage must load.
			foreach (string file in new string[] { "localization.xml", "_unknown.gif" })
				File.Copy(Path.Combine(dir, file), Path.Combine("relative-lang", file), true);
			LanguageSettings relative = new LanguageSettings("relative-lang", "German");
			Assert.Equal(relative.UnknownFlagPath, relative.CurrentFlagPath);
			Assert.NotNull(relative.CurrentFlagImage);
		}
	}
}
