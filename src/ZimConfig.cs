/*
 * Loads the application's settings once, into a static singleton created by the static
 * constructor. The constructor reads the Jabber domain settings from the application config and
 * finds the install folder. Then init locates zimconf.xml under the user's application-data Zim
 * folder, copying a template from the install folder when the file is absent. The XML must have a
 * zim root and exactly one outDir, which is resolved and created; each webCredentials element adds
 * a login to WebCredentials. jid2email and email2jid convert between mail addresses and Jabber IDs
 * using the default domain.
 */
using System;

using System.Resources;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Net;

namespace Zim
{
	/// <summary>
	/// Zim Configuration class
	/// </summary>
	public class ZimConfig
	{
		private const string CONFIG_FILE_NAME ="zimconf.xml";
		
		private string configFile = null;
		private string basePath;
		private string outDir;
		private string installPath;

		private CredentialCache webCredentials = null;

		private string defaultJabberPostfix = "";
		private string defaultJabberDomain = null;
		private bool jabberDomainExclusive;
		
		private static ZimConfig instance;
		
		public string ConfigFile{get{return configFile;}}
		public string OutDir{get{return outDir;}}
		public string InstallPath{get{return installPath;}}
		public CredentialCache WebCredentials{get {return webCredentials;}}
		public string DefaultJabberDomain{get{return defaultJabberDomain;}}
		public bool IsJabberDomainExclusive {get{return jabberDomainExclusive;}}
		
		public static ZimConfig Instance{get {return instance;}}
		
		static ZimConfig(){instance = new ZimConfig();}

		protected ZimConfig(){
			defaultJabberDomain = System.Configuration.ConfigurationSettings.AppSettings["Jabber Default Domain"];
			// With no domain setting the postfix stays empty: addresses are then used as they are.
			if(defaultJabberDomain != null) defaultJabberPostfix = "@"+defaultJabberDomain;
			jabberDomainExclusive = System.Configuration.ConfigurationSettings.AppSettings["Jabber Domain Exclusive"] == "true";
			// CodeBase is a file URI; its local path is the install folder's.
			installPath = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
			init(CONFIG_FILE_NAME);
		}
		
		private void init(string cf){
			basePath = GetDirectory("");
			configFile = resolvePath(cf);
			if(!File.Exists(configFile)) initConfigFile();
			//creating the parser
			
			XmlDocument cfg = new XmlDocument();

			cfg.Load(configFile);                               
			// Loading and parsing config root element
			XmlElement configRoot = cfg.DocumentElement;
			// An exception here escapes the static constructor, so any later use of ZimConfig
			// fails.
			if(configRoot.Name != "zim") throw new Exception("Config root element must be <zim>");
			// Loading output directory

			outDir = resolvePath(parseMandatoryValue(configRoot, "outDir"));
			if(!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

			// loading web credentials for HTTP access

			webCredentials = new CredentialCache();
			foreach(XmlElement item in configRoot.GetElementsByTagName("webCredentials")){
				Uri uri = new Uri(parseMandatoryAttribute(item, "url"));
				string username = parseMandatoryAttribute(item, "user");
				string password = parseMandatoryAttribute(item, "password");
				// The type attribute is optional and defaults to Basic; url, user and password are
				// required.
				string authType = item.HasAttribute("type") ? item.GetAttribute("type") : "Basic";
				webCredentials.Add(uri, authType, new NetworkCredential(username, password));
			}
		}
		
		private string parseMandatoryValue(XmlElement parent, string name){
			// GetElementsByTagName searches all descendants, so an outDir nested at any depth
			// counts toward the exactly-one rule.
			XmlNodeList l = parent.GetElementsByTagName(name);
			if(l.Count==0) throw new Exception("Missing configuration element <"+name+">");
			if(l.Count>1) throw new Exception("Duplicate configuration element <"+name+">");
			return ((XmlElement)l.Item(0)).InnerText;
		}

		private string parseMandatoryAttribute(XmlElement el, string name){
			if(el.HasAttribute(name))  return el.GetAttribute(name);
			else throw new Exception("Missing attribute \""+name+"\" in element \""+el.OuterXml);
 		}
		
		// resolves directory paths
		public string resolvePath(string path){
			// Environment variables are expanded first. A relative result is placed under the Zim
			// application-data folder, and null yields that folder itself.
			path = path==null? "" : Environment.ExpandEnvironmentVariables(path);
			return Path.IsPathRooted(path) ? path : Path.Combine(basePath, path);
		}

		public string GetDirectory(string name){
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zim");
			
			// A file occupying the folder's name is deleted so the folder can be created.
			if(File.Exists(dir)){
				File.Delete(dir);
			}
			if(!Directory.Exists(dir)){
				Directory.CreateDirectory(dir);
			}
			return dir;
		}
		
		public string jid2email(string jid){
			if(jid==null) return "";
			int slash = jid.IndexOf('/');
			if(slash>-1) jid = jid.Substring(0, slash);
			if(defaultJabberPostfix.Length>0) jid = jid.Replace(defaultJabberPostfix,"");
			return jid.Replace('%','@');
		}
		
		public string email2jid(string email){
			return email==null? "" :
				email.EndsWith(defaultJabberPostfix)? email:
				email.Replace('@', '%') + defaultJabberPostfix;
		}
		
		private void initConfigFile(){
			// Overwriting is allowed, though this only runs when the config file is absent.
			File.Copy(Path.Combine(InstallPath, "zimconf.tpl"), configFile, true);
		}
	}
}
