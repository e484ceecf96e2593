/*
 * Loads a translation file into a static, process-wide table that maps each context to a table of
 * source text to translated text. Code anywhere can query this table through the static Translate.
 * Building a Translator performs the load. The language comes from the LANG environment variable
 * or an explicit argument, falling back to the current culture's two-letter name. The file path is
 * filename+lang+".ts", then filename+"en.ts"; if neither exists, nothing is loaded. Each
 * construction adds into the same table. Load failures are logged rather than thrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Xml;
using System.Windows.Forms;

namespace Britetec {
	public class Translator {

		private static string lang = "en";

		public static string Language {
			get {
				return lang;
			}
		}
		
		private static Hashtable translations=null;

		public Translator(string filename) {
			if(translations == null) {
				translations = new Hashtable();
			}

			// The LANG value is used exactly as given. Example: "de" makes the path end in
			// "de.ts".
			lang = System.Environment.GetEnvironmentVariable("LANG");
			if (lang == null)
				lang = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;

			string thisFilename = AssignFile(filename, lang);

			if(thisFilename.Length == 0) {
				return;
			}

			try {
				Init(thisFilename);

			} catch(Exception e) {
				Britetec.Util.Logger.Log("Translator", "Init error: " + e.Message);
			}
		}
		public Translator(string filename, string _lang) {
			lang = _lang;

			if(translations == null) {
				translations = new Hashtable();
			}
			if (lang == null || lang.Length == 0)
				lang = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;

			string thisFilename = AssignFile(filename, lang);
			
			if(thisFilename.Length == 0) {
			    return;
			}
			
			try {
			    Init(thisFilename);

			} catch(Exception e) {
				Britetec.Util.Logger.Log("Translator", "Init error: " + e.Message);
			}
		}

		public static string Translate(string context, string text) {
			Hashtable sec = (Hashtable)translations[context];
			if(sec == null) {
				return text;
			}
			// A missing context, a missing entry or an empty translation each give back the
			// original text.
			string result = (string)sec[text];
			if(result == null) {
				return text;
			}
			if(result.Length == 0) {
				return text;
			}
			return result;
		}
		
		private static string AssignFile(string filename, string _lang) {

			string thisFilename = filename+_lang+".ts";
		
			if(!File.Exists(thisFilename)) {
				Britetec.Util.Logger.Log("Translator", "File \"" + thisFilename + "\" not found.");
				thisFilename = filename+"en.ts";
		
				if(!File.Exists(thisFilename)) {
					Britetec.Util.Logger.Log("Translator", "File \"" + thisFilename + "\" not found.");
					return "";
				}
			}

			return thisFilename;
		}

		private static void Init(string filename) {
			XmlTextReader reader = new XmlTextReader(filename);
			// Without a resolver, no external DTDs or entities are fetched while the file is read.
			reader.XmlResolver = null;
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try {
				doc.Load(reader);
			} finally {
				reader.Close();
			}
		
			string contextName = "";
			bool contextSet = true;
			// Each child of the root is one context. Its "name" child registers the section under
			// that name. Each "message" child supplies the source and the translation as its first
			// and second children.
			foreach(XmlNode context in doc.DocumentElement.ChildNodes) {
				Hashtable section = new Hashtable();
		
				foreach(XmlNode node in context.ChildNodes) {
					try {																					
						if(node.Name == "name") {
							contextSet = true;
							contextName = node.InnerText;
							// A context name already in the table makes Add throw. The error is
							// logged, and that context's later messages go into a section that is
							// never registered.
							translations.Add(node.InnerText, section);
							
						} else if(node.Name == "message") {
							contextSet = false;
							// A repeated source text in one context throws here and is logged, and
							// the first translation stays.
							section.Add(node.ChildNodes[0].InnerText, node.ChildNodes[1].InnerText);
						}
											   
					} catch(Exception e) {
						Britetec.Util.Logger.Log("Translator", "Init error: " + e.Message);
						
						// contextSet tells a failing name node apart from a failing message.
						// Message errors are logged with their context name in front.
						if(contextSet) {
							Britetec.Util.Logger.Log("Translator", "Init error section: " + node.OuterXml);
							
						} else {
							Britetec.Util.Logger.Log("Translator", "Init error section: <name>" + contextName + "</name>" + node.OuterXml);						
						}
					}											   
				}	
			}
		}
	}
}
