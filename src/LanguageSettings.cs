/*
 * Loads the list of available languages and one language's translations from localization.xml
 * under a base folder, then serves translated strings and the current flag. The constructor and
 * the CurrentLanguage setter both run initLanguages. It resets all state and rereads the file in
 * one forward pass: first the Languages block, then the block named after the chosen language. The
 * three language lists are parallel, so one index gives a language's element name, display text
 * and icon path.
 */
using System;
using System.Collections;
using System.IO;
using System.Drawing;
using System.Xml;
using System.Text.RegularExpressions;

namespace Zim
{
	public class LanguageSettings
	{
		private ArrayList m_availableLanguages = null;
		private ArrayList m_availableLanguagesTexts = null;
		private ArrayList m_iconsPaths = null;
		/// <summary>
		/// Holds only the current language's keys; a later duplicate key in the file replaces an
		/// earlier one.
		/// </summary>
		private IDictionary m_translations = null;
		private string m_strCurrLanguage;
		/// <summary>
		/// Icon path as written in the file, not yet passed through ResolvePath; null when the
		/// current language is not listed in the Languages block.
		/// </summary>
		private string m_strCurrFlagPath;
		private string m_strPath;
		private Bitmap m_bmpCurrFlag;


		public string LocalizationsPath {
			get { return m_strPath; }
		}


		public System.Collections.ArrayList AvailableLanguages
		{
			get{ return m_availableLanguages ; }
		}


		public System.Collections.ArrayList AvailableLanguagesTexts
		{
			get{ return m_availableLanguagesTexts ; }
		}


		public System.Collections.ArrayList AvailableLanguagesIcons
		{
			get{ return m_iconsPaths ; }
		}


		public string UnknownFlagPath {
			get { return ResolvePath("_unknown.gif"); }
		}


		/// <summary>
		/// The stored path is returned unresolved, while the fallback is already combined with the
		/// localizations folder.
		/// </summary>
		public string CurrentFlagPath {
			get {
				if (m_strCurrFlagPath == null)
				{
					return UnknownFlagPath;
				}
				return m_strCurrFlagPath;
			}
		}

		public System.Drawing.Bitmap CurrentFlagImage {
			get {
				if (m_bmpCurrFlag == null)
				{
					m_bmpCurrFlag = new Bitmap(m_strCurrFlagPath != null ? ResolvePath(m_strCurrFlagPath) : UnknownFlagPath);
					m_bmpCurrFlag.MakeTransparent();
				}
				return m_bmpCurrFlag;
			}
		}


		public string CurrentLanguage
		{
			get{ return m_strCurrLanguage ; }
			// Setting a language rereads the whole file, so the language lists are rebuilt as
			// well.
			set{ initLanguages(value); }
		}

		private Regex urlRegex = new Regex(@"^https?://", RegexOptions.IgnoreCase);
		public bool IsURL(string file) {
			return urlRegex.IsMatch(file);
		}

		public string ResolvePath(string path) {
			return IsURL(path) ? path : Path.Combine(m_strPath, path);
		}

		public LanguageSettings(string strPath, string strLanguageToUse)
		{
			m_strPath = strPath;
			initLanguages(strLanguageToUse);
		}

		private void initLanguages(string strLanguageToUse)
		{
			m_availableLanguages = new ArrayList();
			m_availableLanguagesTexts = new ArrayList();
			m_iconsPaths = new ArrayList();
			m_translations = new Hashtable();
			m_bmpCurrFlag = null;
			m_strCurrFlagPath = null;

			XmlTextReader xReader = null;
			try{

				xReader = new XmlTextReader(ResolvePath("localization.xml"));	

				// Find Languages node

				while( xReader.Name.CompareTo("Languages") != 0 && !xReader.EOF )
					xReader.Read();

				// While strName is set, nested elements are skipped until its end tag clears it,
				// so the next start tag found with strName null begins the next language.
				string strName = null;
				while (true)
				{
					bool foundEnd = false;

					do
					{
						xReader.Read();

						if (xReader.NodeType == XmlNodeType.Element && strName == null)
							break;

						if (xReader.NodeType == XmlNodeType.EndElement)
						{
							string xname = xReader.Name;	
							
							if ( (foundEnd = (xname == "Languages")) )
								break;
							
							if (xname == strName)
								strName = null;
						}
					}
					while( !xReader.EOF );

					if (foundEnd)
						break;

					// For <en><Name>English</Name><Icon>en.gif</Icon></en>, the steps below record
					// "en", "English" and "en.gif" at the same index, taking the text node after
					// each start tag.
					strName = xReader.Name;

					// read name
					while( xReader.Name.CompareTo("Name") != 0 && !xReader.EOF )
						xReader.Read();
					if (!xReader.EOF)
						xReader.Read();
					string strText = xReader.Value;
					// read Icon
					while( xReader.Name.CompareTo("Icon") != 0 && !xReader.EOF )
						xReader.Read();
					if (!xReader.EOF)
						xReader.Read();
					string strIconPath = xReader.Value;

					m_availableLanguages.Add( strName );
					m_availableLanguagesTexts.Add( strText );
					m_iconsPaths.Add( strIconPath );
				}
				// apply language
				if( strLanguageToUse != "" )
					m_strCurrLanguage = strLanguageToUse;
				else if( m_availableLanguages.Count > 0 )
					m_strCurrLanguage = (string)m_availableLanguages[0];
				else
					m_strCurrLanguage = "";

				if( m_strCurrLanguage != "" )
				{
					int i = m_availableLanguages.IndexOf(m_strCurrLanguage);
					if( i > -1 )
						m_strCurrFlagPath = (string)m_iconsPaths[i];
				}
				
				// read localization data for this language
				if( m_strCurrLanguage != "" )
				{
					// Find my Language node
					do
					{
						// The search continues forward from the end of the Languages block, so the
						// translation block must follow it and the entries inside Languages are
						// never matched.
						xReader.Read();
						if( xReader.NodeType == XmlNodeType.Element )
						{
							if( xReader.Name == m_strCurrLanguage )
								break;
						}
					}
					while( !xReader.EOF );

					if( xReader.EOF )
					{
						xReader.Close();
						return;
					} 

					while (true)
					{
						// read each cell of the language 
						bool foundEnd = false;
					
						do
						{
							xReader.Read();
							if( xReader.NodeType == XmlNodeType.Element )
								break;
							if( xReader.NodeType == XmlNodeType.EndElement )
							{
								if( xReader.Name == m_strCurrLanguage )
								{
									foundEnd = true;
									break;
								}
							}
						}
						while( !xReader.EOF );
					
						if( foundEnd )
							break;							
						
						string strKey = xReader.Name;

						if (!xReader.Read()) continue;
						try {
							m_translations[strKey] = xReader.Value;
						} catch { }
					}
				}
				xReader.Close();
			}
			catch(Exception e)
			{
				System.Console.Error.WriteLine(e.Message);
				if (xReader != null)
					xReader.Close();
			}
		}

		public string TranslationFor(string strKey){
			return TranslationFor(strKey, null);
		}


		public string TranslationFor(string strKey, string def) 
		{
			string val = null;
			try {
				val = (string)m_translations[strKey];
			}
			catch {}
			// A missing key yields the caller's default, else the key plus "#None", so
			// "Zim-History" with nothing stored returns "Zim-History#None".
			return val != null ? val : ( def != null ? def : strKey + "#None");
		}
	}
	
}
