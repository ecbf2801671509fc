/*
 * Loads one XML metadata document and applies XPath-addressed edits to it: insert, update, delete,
 * reorder, and node-set commands, dispatched by Execute and PerformExecute. Each logged edit that
 * changes something is serialized as an entry in a companion log document. On construction,
 * ProcessBaseline merges baseline content into the loaded document, and ProcessLog then replays
 * every log entry on top of it, so the document is rebuilt from its history. Connect caches
 * instances by file name in a static dictionary, while every constructed instance also joins a
 * static registry that Persist and CreateRevision walk to save log and cache files and to append
 * pending transactions to a sync log. One ControllerXPathContext (_nm) per instance carries the
 * prefixes and variables used by every compiled selector, and it is kept in step with the
 * document, the log, and each caller's resolver.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.XPath;
using VelsaLia;
using VelsaLia.Data;
using VelsaLia.Generator;
using VelsaLia.UI;

namespace VelsaLia.Designer
{
	public class XmlBuilder
	{
		/// <summary>
		/// The log root is created in this namespace, and the constructor binds it to prefix "l",
		/// so every "l:log" and "l:c" selection depends on both.
		/// </summary>
		public const string DefaultNamespace = "urn:schemas-velsalia-com:xml-builder";

		private string HRef => _href;
		public string LogHref => _logHref;
		public ControllerXPathContext NamespaceManager => _nm;
		public XmlDocument Document => _document;
		public XPathNavigator Navigator => _navigator;
		/// <summary>
		/// Serialized log entries are collected here only while ProjectBuilder.RequiresSync is set;
		/// GetRevision drains them.
		/// </summary>
		public List<string> Transactions => _transactions;

		/// <summary>
		/// The log is loaded lazily on first access through EnsureLog, not in the constructor.
		/// </summary>
		public XmlDocument LogDocument
		{
			get
			{
				EnsureLog();
				return _logDocument;
			}
		}

		public XPathNavigator LogNavigator
		{
			get
			{
				EnsureLog();
				return _logNavigator;
			}
		}

		/// <summary>
		/// Loads the log file, or creates an empty log root when the file is absent. It then adds
		/// any prefixes declared on the log root that _nm does not yet know. Execute records a
		/// caller's new prefixes as xmlns attributes on this root, so this step lets a reloaded log
		/// resolve them during replay. Prefixes already in _nm are never overwritten. The "l"
		/// prefix must be bound before this runs, which the constructor does before it calls
		/// ProcessLog.
		/// </summary>
		private void EnsureLog()
		{
			if (_logDocument == null)
			{
				_logDocument = new XmlDocument();
				if (File.Exists(_logHref))
				{
					_logDocument.Load(_logHref);
				}
				else
				{
					_logDocument.LoadXml(string.Format("<log xmlns=\"{0}\"/>", DefaultNamespace));
				}
				// An existing log file must have a log element in DefaultNamespace as its root;
				// otherwise this selection yields null.
				_logNavigator = _logDocument.CreateNavigator().SelectSingleNode("l:log", _nm);
				// synchronizing namespaces
				IDictionary<string, string> namespaces = _logNavigator.GetNamespacesInScope(XmlNamespaceScope.Local);
				foreach (string key in namespaces.Keys)
				{
					if (string.IsNullOrEmpty(_nm.LookupNamespace(key)))
					{
						_nm.AddNamespace(key, namespaces[key]);
					}
				}
			}
		}

		/// <summary>
		/// True when the root carries snapshot="true". In that state the constructor skips baseline
		/// and log replay, and PersistFiles also saves the document to the cache file.
		/// </summary>
		public bool IsSnapshot => _isSnapshot;

		/// <summary>
		/// Log sets this flag and PersistFiles clears it; PersistFiles writes nothing while it is
		/// false.
		/// </summary>
		public bool IsDirty { get; set; }
		public string CacheHref => _cacheHref;

		/// <summary>
		/// Searches the static registry rather than the Connect cache. A builder can therefore
		/// still be found after ClearCache, but not after Clear. The first match is returned, or
		/// null when none matches.
		/// </summary>
		public static XmlBuilder FindBuilder(string name)
		{
			foreach (XmlBuilder builder in _builders)
			{
				// The match is by file name, so "Page" matches a builder for "Page.xml" only.
				if (Path.GetFileName(builder._href) == name + ".xml")
				{
					return builder;
				}
			}
			return null;
		}

		private SortedDictionary<string, XPathExpression> _compiledExpressions = new SortedDictionary<string, XPathExpression>();

		/// <summary>
		/// Sibling file names come from href. For example, "Controllers.xml" yields
		/// "Controllers.Log.xml" and "Controllers.Cache.xml", and the same pattern gives
		/// ".Master.xml" and ".Baseline.xml". The document loads from the first of these that
		/// exists: cache, then master, then href. A bare placeholder root is used when none of them
		/// exists.
		/// </summary>
		public XmlBuilder(string href)
		{
			_href = href;
			_logHref = Path.Combine(Path.GetDirectoryName(href), Path.GetFileNameWithoutExtension(href) + ".Log.xml");
			_document = new XmlDocument();
			_cacheHref = Path.Combine(Path.GetDirectoryName(href), Path.GetFileNameWithoutExtension(href) + ".Cache.xml");
			if (File.Exists(CacheHref))
			{
				_document.Load(CacheHref);
			}
			else
			{
				// let's find master file first
				string masterHref = Path.Combine(Path.GetDirectoryName(href), Path.GetFileNameWithoutExtension(href) + ".Master.xml");
				if (File.Exists(masterHref))
				{
					_document.Load(masterHref);
				}
				else if (File.Exists(href))
				{
					// An unreadable file is reported, and its baseline is left as it is.
					_document.Load(href);
				}
				else
				{
					// The placeholder has no snapshot attribute, so it is neither marked as a
					// snapshot nor cached, but it still goes through baseline and log processing.
					_document.LoadXml("<nothing/>");
				}
			}
			_transactions = new List<string>();
			_navigator = _document.CreateNavigator();
			XPathNavigator root = Navigator.SelectSingleNode("/*");
			bool load = false;
			// Only an unprefixed root is inspected, so _rootNamespaceURI stays null for a prefixed
			// root. The snapshot attribute has three meaningful states. "true" means the document
			// is already a snapshot and replay is skipped. "false" means replay once, then write
			// the cache and mark it as a snapshot. Absent or any other value means replay on every
			// construction with no caching.
			if (root != null && string.IsNullOrEmpty(root.Prefix))
			{
				_rootNamespaceURI = root.NamespaceURI;
				string snapshot = root.GetAttribute("snapshot", string.Empty);
				_isSnapshot = snapshot == "true";
				load = snapshot == "false";
			}
			_nm = new ControllerXPathContext();
			_nm.SuppressExceptions = true;
			// "l" is bound before the log is touched, because EnsureLog and ProcessLog select
			// through it.
			_nm.AddNamespace("l", DefaultNamespace);
			// synchronizing namespaces
			IDictionary<string, string> namespaces = _navigator.GetNamespacesInScope(XmlNamespaceScope.Local);
			foreach (string key in namespaces.Keys)
			{
				_nm.AddNamespace(key, namespaces[key]);
			}
			// Both expressions are compiled once and reused by inserts in PerformExecute. One
			// finds the parent's last child element; the other finds the first descendant that
			// carries the __target marker.
			_selectLastChild = _navigator.Compile("child::*[last()]");
			_selectTarget = _navigator.Compile(".//*[@__target]");
			// The baseline is merged first and the log is replayed on top of it, so logged edits
			// always win over the baseline content.
			if (!IsSnapshot)
			{
				// establishing baseline for metadata
				ProcessBaseline(href);
				ProcessLog(href);
				if (load)
				{
					// The attribute is known to exist here because load is true only when it read
					// "false". Writing the cache with snapshot="true" makes the next construction
					// load the cache and skip the replay.
					_navigator.SelectSingleNode("/*/@snapshot").SetValue("true");
					File.WriteAllText(CacheHref, _navigator.OuterXml);
					_isSnapshot = true;
				}
			}
			_tables = new SortedDictionary<string, DataTable>();
			// Every instance that loads is registered in the static list, even when it is created
			// outside Connect.
			lock (_buildersSyncRoot)
			{
				_builders.Add(this);
			}
		}

		/// <summary>
		/// On the first run the current document is saved as the baseline, with fresh timestamps,
		/// and nothing is merged. Later runs merge baseline content into the document and then
		/// overwrite the baseline with the result. The merge has two branches: "Application"
		/// (matched case-insensitively) is treated as the page list, and any other name is treated
		/// as a controller collection.
		/// </summary>
		private void ProcessBaseline(string href)
		{
			string baseHref = Path.Combine(Path.GetDirectoryName(href), Path.GetFileNameWithoutExtension(href) + ".Baseline.xml");
			Trace.WriteLine(string.Format("Processing baseline for {0}...", Path.GetFileName(href)));
			if (!File.Exists(baseHref))
			{
				File.WriteAllText(baseHref, _navigator.OuterXml);
				FileInfo fi = new FileInfo(baseHref);
				fi.CreationTime = DateTime.Now;
				fi.LastWriteTime = fi.CreationTime;
				return;
			}
			XPathDocument baseDocument = new XPathDocument(baseHref);
			XPathNavigator baseline = baseDocument.CreateNavigator();
			XmlNamespaceManager baselineNm = new XmlNamespaceManager(baseline.NameTable);
			// Baseline pages win. Pages in the current document whose names are absent from the
			// baseline are collected, keeping the first occurrence of each name and excluding
			// "AllReports". They are then appended after the baseline pages element is restored.
			if (Path.GetFileNameWithoutExtension(href).Equals("Application", StringComparison.OrdinalIgnoreCase))
			{
				baselineNm.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
				int maxIndex = 0;
				// In desktop mode new pages are appended unchanged, with no "New Pages" grouping
				// and no re-indexing.
				bool isDesktop = ProjectBuilder.Current == null || ProjectBuilder.Current.DataModelRequired;
				XPathNavigator basePages = baseline.SelectSingleNode("/a:application/a:pages", baselineNm);
				SortedDictionary<string, string> basePageNames = new SortedDictionary<string, string>();
				XPathNodeIterator basePageNodes = baseline.Select("/a:application/a:pages/a:page", baselineNm);
				while (basePageNodes.MoveNext())
				{
					string pageName = basePageNodes.Current.GetAttribute("name", string.Empty);
					int pageIndex = 0;
					// maxIndex is the highest numeric index among the baseline pages; values that
					// do not parse are ignored. For example, indexes 100, 300 and "x" give 300.
					if (int.TryParse(basePageNodes.Current.GetAttribute("index", string.Empty), out pageIndex) && maxIndex < pageIndex)
					{
						maxIndex = pageIndex;
					}
					if (!basePageNames.ContainsKey(pageName))
					{
						basePageNames.Add(pageName, pageName);
					}
				}
				SortedDictionary<string, string> newPageList = new SortedDictionary<string, string>();
				XPathNodeIterator currentPageNodes = _navigator.Select("/a:application/a:pages/a:page", baselineNm);
				while (currentPageNodes.MoveNext())
				{
					string pageName = currentPageNodes.Current.GetAttribute("name", string.Empty);
					if (!basePageNames.ContainsKey(pageName) && !newPageList.ContainsKey(pageName) && pageName != "AllReports")
					{
						newPageList.Add(pageName, currentPageNodes.Current.OuterXml);
					}
				}
				XPathNavigator node = _navigator.SelectSingleNode("/a:application/a:pages", baselineNm);
				if (node != null && basePages != null)
				{
					// restoring the baseline pages before appending the new ones
					node.ReplaceSelf(basePages.OuterXml);
					// The pages element is selected again after the replacement, and the new pages
					// are appended to the fresh selection.
					node = _navigator.SelectSingleNode("/a:application/a:pages", baselineNm);
					if (newPageList.Count > 0)
					{
						// A "New Pages" placeholder is added only when neither the cache nor the
						// current document already has a page with that title.
						if (!NewPagesExists(baseHref, baselineNm) && !isDesktop)
						{
							maxIndex += 100;
							node.AppendChild(string.Format("<page name=\"p{1:yyMMddhhmmss}\" title=\"New Pages\" externalUrl=\"about:blank\" index=\"{0}\" path=\"New Pages\" />", maxIndex, DateTime.Now));
						}
						foreach (string name in newPageList.Keys)
						{
							node.AppendChild(newPageList[name]);
							if (!isDesktop)
							{
								XPathNavigator newPageNode = node.SelectSingleNode(string.Format("a:page[@name='{0}']", name), baselineNm);
								if (newPageNode != null)
								{
									// Each new page is stepped 100 past the last index. With
									// maxIndex 300 and a placeholder added at 400, the first new
									// page gets 500 and a path of "New Pages | Title", or "New
									// Pages | Page 500" if it has no title. Path and index change
									// only where those attributes already exist.
									maxIndex += 100;
									XPathNavigator newTitle = newPageNode.SelectSingleNode("@title");
									XPathNavigator newPath = newPageNode.SelectSingleNode("@path");
									if (newPath != null)
									{
										newPath.SetValue("New Pages | " + (newTitle != null ? newTitle.Value : "Page " + maxIndex));
									}
									XPathNavigator newIndex = newPageNode.SelectSingleNode("@index");
									if (newIndex != null)
									{
										newIndex.SetValue(maxIndex.ToString());
									}
								}
							}
						}
					}
				}
			}
			else
			{
				// Revised controllers come from data-model files whose name, minus its extension,
				// ends in ".baseline". For example, "Orders.baseline.xml" gives the key "Orders".
				// The text after the first line break is kept; with no line break, IndexOf returns
				// -1, so the whole text is kept. Read errors and duplicate keys (Add throws inside
				// the try) are traced and skipped.
				SortedDictionary<string, string> baseControllerList = new SortedDictionary<string, string>();
				SortedDictionary<string, string> revisedControllerList = new SortedDictionary<string, string>();
				foreach (string revisedFileName in Directory.GetFiles(ProjectContext.GetDataModelsPath()))
				{
					string revisedFileNameOnly = Path.GetFileNameWithoutExtension(revisedFileName);
					if (revisedFileNameOnly.EndsWith(".baseline", StringComparison.OrdinalIgnoreCase))
					{
						try
						{
							string revisedFileText = File.ReadAllText(revisedFileName);
							revisedFileText = revisedFileText.Substring(revisedFileText.IndexOf('\n') + 1);
							revisedControllerList.Add(Path.GetFileNameWithoutExtension(revisedFileNameOnly), revisedFileText);
						}
						catch (Exception e)
						{
							Trace.WriteLine("Error reading baseline file '" + revisedFileNameOnly + "': " + e.Message);
						}
					}
				}

				baselineNm.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
				// A current controller is restored from the baseline only when the baseline holds
				// it without refresh="true" and it has no revised file.
				XPathNodeIterator currentControllers = _navigator.Select("/c:dataControllerCollection/c:dataController", baselineNm);
				while (currentControllers.MoveNext())
				{
					string controllerName = currentControllers.Current.GetAttribute("name", string.Empty);
					XPathNavigator baseController = baseline.SelectSingleNode(string.Format("/c:dataControllerCollection/c:dataController[@name='{0}' and not (@refresh='true')]", controllerName), baselineNm);
					if (baseController != null && !baseControllerList.ContainsKey(controllerName) && !revisedControllerList.ContainsKey(controllerName))
					{
						baseControllerList.Add(controllerName, baseController.OuterXml);
					}
				}
				foreach (string name in baseControllerList.Keys)
				{
					XPathNavigator node = _navigator.SelectSingleNode(string.Format("/c:dataControllerCollection/c:dataController[@name='{0}']", name), baselineNm);
					if (node != null)
					{
						// avoid apppending to buildNode!!!
						node.ReplaceSelf(baseControllerList[name]);
					}
				}
				// Baseline controllers that have no nativeSchema, no nativeTableName, and are not
				// MyProfile are appended to the collection root.
				XPathNodeIterator baseControllers = baseline.Select("/c:dataControllerCollection/c:dataController[not(@nativeSchema) and not(@nativeTableName) and not(@name='MyProfile')]", baselineNm);
				{
					XPathNavigator root = _navigator.SelectSingleNode("/c:dataControllerCollection", baselineNm);
					if (root != null)
					{
						while (baseControllers.MoveNext())
						{
							root.AppendChild(baseControllers.Current.OuterXml);
						}
					}
					// Each revised controller replaces the current one of the same name. The
					// current nativeSchema and nativeTableName are read before the replacement and
					// written back afterwards. A revised controller with no current match is
					// appended to the root, if the root exists.
					foreach (KeyValuePair<string, string> revised in revisedControllerList)
					{
						XPathNavigator node = _navigator.SelectSingleNode(string.Format("/c:dataControllerCollection/c:dataController[@name='{0}']", revised.Key), baselineNm);
						if (node != null)
						{
							string nativeSchema = node.GetAttribute("nativeSchema", "");
							string nativeTableName = node.GetAttribute("nativeTableName", "");
							// avoid apppending to buildNode!!!
							node.ReplaceSelf(revised.Value);
							if (!string.IsNullOrEmpty(nativeSchema))
							{
								node.CreateAttribute("", "nativeSchema", "", nativeSchema);
							}
							if (!string.IsNullOrEmpty(nativeTableName))
							{
								node.CreateAttribute("", "nativeTableName", "", nativeTableName);
							}
						}
						else if (root != null)
						{
							root.AppendChild(revised.Value);
						}
					}
				}
			}
			// The merged result becomes the next baseline, so the following run compares against
			// it.
			File.WriteAllText(baseHref, _navigator.OuterXml);
		}

		/// <summary>
		/// Prefers the cache file, falling back to the current document. The given manager must
		/// bind "a" to the application namespace.
		/// </summary>
		private bool NewPagesExists(string baselineHref, XmlNamespaceManager nm)
		{
			XPathNavigator newPages = null;
			if (File.Exists(CacheHref))
			{
				newPages = new XPathDocument(CacheHref).CreateNavigator();
			}
			if (newPages == null)
			{
				newPages = _navigator;
			}
			XPathNavigator node = newPages.SelectSingleNode("/a:application/a:pages/a:page[@title='New Pages']", nm);
			return node != null;
		}

		private bool LogIsEmpty()
		{
			EnsureLog();
			return !_logNavigator.Select("l:c", _nm).MoveNext();
		}

		/// <summary>
		/// Counts the entries first, then replays each one in order through Execute with logging
		/// off, so replay never writes new entries. Progress is traced about every 1%. With 250
		/// entries the step is 2, so messages appear at 2, 4 and so on. With fewer than 100 the
		/// step is 0, so one 0% message appears and no more.
		/// </summary>
		private void ProcessLog(string href)
		{
			EnsureLog();
			Trace.WriteLine(string.Format("Processing log for {0}...", Path.GetFileName(href)));
			int count = 0;
			XPathNodeIterator revisions = _logNavigator.Select("l:c", _nm);
			while (revisions.MoveNext())
			{
				count++;
			}
			int parts = count / 100;
			int counter = 0;
			revisions = _logNavigator.Select("l:c", _nm);
			List<XPathFieldValue> values = new List<XPathFieldValue>();
			while (revisions.MoveNext())
			{
				if (counter == parts && count > 0)
				{
					double p = Convert.ToDouble(counter) / Convert.ToDouble(count);
					Trace.WriteLine(string.Format("##REPLACE##Completed: {0:p0}", p));
					parts += count / 100;
				}
				counter++;
				// A fresh resolver per entry keeps one entry's variables from leaking into the
				// next.
				ControllerXPathContext nm = new ControllerXPathContext();
				values.Clear();
				// "y" holds the enum name written by Log, converted back through the enum's
				// TypeDescriptor converter.
				XPathOperationYield yield = (XPathOperationYield)TypeDescriptor.GetConverter(typeof(XPathOperationYield)).ConvertFromString(revisions.Current.GetAttribute("y", string.Empty));
				string select = (string)revisions.Current.Evaluate("string(l:s/@p)", _nm);
				string selectExisting = (string)revisions.Current.Evaluate("string(l:s/@e)", _nm);
				// restoring variables
				XPathNodeIterator variables = revisions.Current.Select("l:s/l:v", _nm);
				while (variables.MoveNext())
				{
					string key = variables.Current.GetAttribute("n", string.Empty);
					nm.Variables.Add(key, new ContextVariable(key, variables.Current.GetAttribute("v", string.Empty)));
				}
				XPathNodeIterator fields = revisions.Current.Select("l:d/l:f", _nm);
				while (fields.MoveNext())
				{
					// Each l:d/l:f becomes a field value whose selector is "p" and whose value is
					// "v".
					string p = fields.Current.GetAttribute("p", string.Empty);
					string v = fields.Current.GetAttribute("v", string.Empty);
					XPathFieldValue xv = new XPathFieldValue(new FieldValue(string.Empty, v, v), p);
					values.Add(xv);
				}

				// For a NodeSet entry the c element itself is passed, because PerformExecute runs
				// its child elements. For other entries it is the first element under l:t, which
				// is null when the entry has no template.
				XPathNavigator template = yield == XPathOperationYield.NodeSet ? revisions.Current : revisions.Current.SelectSingleNode("l:t/*[1]", _nm);
				// With logging off, Execute swallows exceptions, so a failing entry is skipped and
				// replay continues with the next one.
				Execute(select, nm, values, yield, template, selectExisting, false);
			}
			Trace.WriteLine(string.Format("##REPLACE##Finished processing log for {0}.", Path.GetFileName(href)));
		}

		#region XPath Helpers

		/// <summary>
		/// Returns null when no table is registered under the selector.
		/// </summary>
		public DataTable LookupDataTable(string select)
		{
			DataTable groupDataTable = null;
			_tables.TryGetValue(select, out groupDataTable);
			return groupDataTable;
		}

		public void RegisterDataTable(string select, DataTable t)
		{
			// The first registration for a selector is kept; later ones are ignored.
			if (!_tables.ContainsKey(select))
			{
				_tables.Add(select, t);
			}
		}

		/// <summary>
		/// Removes every key that ends with the given text, so "/b" removes both "/a/b" and "/x/b".
		/// The keys are gathered first because removing entries while enumerating the dictionary
		/// would throw.
		/// </summary>
		public void UnregisterDataTable(string select)
		{
			List<string> keys = new List<string>();
			foreach (string key in _tables.Keys)
			{
				if (key.EndsWith(select))
				{
					keys.Add(key);
				}
			}
			foreach (string key in keys)
			{
				_tables.Remove(key);
			}
		}
		#endregion

		/// <summary>
		/// Guards CachedBuilders only; _buildersSyncRoot guards the registry.
		/// </summary>
		private static object SyncRoot = new object();

		private static SortedDictionary<string, XmlBuilder> CachedBuilders = new SortedDictionary<string, XmlBuilder>();
		private string _href;
		private string _logHref;
		private ControllerXPathContext _nm;
		private XPathNavigator _navigator;
		private XmlDocument _document;
		private List<string> _transactions = null;

		private XmlDocument _logDocument;
		private XPathNavigator _logNavigator;
		/// <summary>
		/// Empties the Connect cache but not the registry, so older instances are still saved by
		/// Persist and found by FindBuilder.
		/// </summary>
		public static void ClearCache()
		{
			lock (SyncRoot)
			{
				CachedBuilders.Clear();
			}
		}
		/// <summary>
		/// Keys are the exact filename strings, so two spellings of one path produce two builders.
		/// Construction, including baseline merge and log replay, runs inside the lock, which
		/// serializes every Connect call.
		/// </summary>
		public static XmlBuilder Connect(string filename)
		{
			XmlBuilder b = null;
			lock (SyncRoot)
			{
				if (!CachedBuilders.TryGetValue(filename, out b))
				{
					b = new XmlBuilder(filename);
					CachedBuilders.Add(filename, b);
				}
			}
			return b;
		}

		public static XmlBuilder ConnectToApplication()
		{
			return Connect(Path.Combine(ProjectBuilder.ProjectPath, "Application.xml"));
		}

		public static XmlBuilder ConnectToControllers()
		{
			return Connect(Path.Combine(ProjectBuilder.ProjectPath, "Controllers.xml"));
		}

		/// <summary>
		/// An Update with no values returns 1 and touches neither the document nor the log. A
		/// thrown error is rethrown only when logging; otherwise retVal stays 0. An entry is
		/// written only when the edit returned 1 and reported a change.
		/// </summary>
		public int Execute(string select, ControllerXPathContext resolver, List<XPathFieldValue> values, XPathOperationYield yield, XPathNavigator instanceTemplate, string selectExisting, bool log)
		{
			if (yield == XPathOperationYield.Update && values.Count == 0)
			{
				return 1;
			}

			if (log)
			{
				#region Synchronizing namespaces
				// Only prefixes that _nm lacks are declared on the log root, which lets EnsureLog
				// restore them when the log is reloaded.
				IDictionary<string, string> resolverNamespaces = resolver.GetNamespacesInScope(XmlNamespaceScope.All);
				foreach (string key in resolverNamespaces.Keys)
				{
					if (!string.IsNullOrEmpty(key))
					{
						// checking namespaces
						if (string.IsNullOrEmpty(_nm.LookupNamespace(key)))
						{
							LogDocument.DocumentElement.SetAttribute("xmlns:" + key, resolverNamespaces[key]);
							_nm.AddNamespace(key, resolverNamespaces[key]);
						}
					}
				}
				#endregion
			}

			// Every compiled expression in PerformExecute uses _nm as its context, so the caller's
			// variables have to reach it before execution.
			_nm.CopyVariables(resolver);

			int retVal = 0;
			bool logNeeded = true;
			string logTemplate = null;
			try
			{
				retVal = PerformExecute(select, values, yield, instanceTemplate, selectExisting, out logNeeded, out logTemplate);
			}
			catch (Exception ex)
			{
				if (log)
				{
					throw ex;
					// We should not surpress error when recording log
				}
			}

			if (log && retVal == 1 && logNeeded)
			{

				// A NodeSet template containing "<insert />" or "<update />" anywhere is not
				// logged. For the other yields short-circuiting skips the match, so a null
				// logTemplate never reaches Regex.
				if (yield != XPathOperationYield.NodeSet || !Regex.IsMatch(logTemplate, @"<(insert|update) />"))
				{
					// we do not need to process logging if it's node set change does nothing
					Log(select, _nm, values, yield, logTemplate, selectExisting);
				}
			}
			return retVal;
		}

		private XPathExpression Compile(string xpath)
		{
			return Navigator.Compile(xpath);
		}

		/// <summary>
		/// Returns 1 when the node set reports a change, and that same flag decides whether the
		/// edit is logged.
		/// </summary>
		private int ExecuteNodeSet(XPathNodeIterator nodes, out bool log)
		{
			NodeSet ns = new NodeSet(Navigator, nodes);
			log = ns.Execute();
			return log ? 1 : 0;
		}

		/// <summary>
		/// Every path except NodeSet returns 1 unless it throws; the out flag is what tells whether
		/// anything changed.
		/// </summary>
		protected int PerformExecute(string select, List<XPathFieldValue> values, XPathOperationYield yield, XPathNavigator instanceTemplate, string selectExisting, out bool log, out string logTemplate)
		{
			log = false;
			logTemplate = null;
			if (yield == XPathOperationYield.NodeSet)
			{
				int retVal = ExecuteNodeSet(instanceTemplate.Select("child::*"), out log);
				if (retVal > 0)
				{
					logTemplate = instanceTemplate.InnerXml;
				}
				return retVal;
			}

			XPathExpression compiledExpression = Compile(select);
			compiledExpression.SetContext(_nm);
			XPathNavigator node = Navigator.SelectSingleNode(compiledExpression);
			
			// When the target is missing and the selector ends in "/prefix:name", the parent is
			// found and an empty element declaring that prefix is appended. For example,
			// "/c:a/c:views" appends "<c:views xmlns:c=...>" under "/c:a". For DeleteAll, a
			// missing target simply leaves affected at 0.
			if (node == null && yield != XPathOperationYield.DeleteAll)
			{
				// we do need create parent node if precede expression is xxx:yyy using xpath on expression
				// this is necessary complication
				Match m = Regex.Match(compiledExpression.Expression, @"^(.+?)/((\w+)\:(\w+))$", RegexOptions.Compiled);
				if (m.Success)
				{
					XPathExpression compiledParentExpression = Compile(m.Groups[1].Value);
					compiledParentExpression.SetContext(_nm);
					node = Navigator.SelectSingleNode(compiledParentExpression);
					if (node != null)
					{
						node.AppendChild(string.Format("<{0} xmlns:{1}=\"{2}\"/>", m.Groups[2].Value, m.Groups[3].Value, _nm.LookupNamespace(m.Groups[3].Value)));
						// obtain the instance once more - this is necessary for namespaces
						node = Navigator.SelectSingleNode(compiledExpression);
					}
				}

				if (node == null)
				{
					throw new Exception("Duplicate object exists or parent object has not been found.");
				}
			}

			if (instanceTemplate != null && yield == XPathOperationYield.Insert)
			{
				if (!string.IsNullOrEmpty(selectExisting))
				{
					XPathExpression compiledExistingExpression = Compile(selectExisting);
					compiledExistingExpression.SetContext(_nm);
					if (Navigator.SelectSingleNode(compiledExistingExpression) != null)
					{
						throw new Exception("Object already exists.");
					}
				}

				string template = instanceTemplate.OuterXml;
				// A category with no id gets a placeholder id at its start. Otherwise, if no "
				// id=" appears anywhere in the template, every expression element gets one.
				if (template.StartsWith("<category ") && !template.Contains(" id=\""))
				{
					template = "<category id=\"{generate-id('CategoryId')}\" " + template.Substring("<category ".Length);
				}
				else if (template.IndexOf("<expression ") >= 0 && template.IndexOf(" id=\"") == -1)
				{
					template = template.Replace("<expression ", "<expression id=\"{generate-id('ExpressionId')}\" ");
				}
				// The id prefix is the element's first letter plus each capital letter in lower
				// case, so "dataField" gives "df". Candidates run "df100", "df101", and so on
				// until no attribute or child value under the parent equals the candidate. The
				// field named inside the placeholder receives the id and is marked modified.
				// string.Replace swaps every copy of that placeholder text.
				for (Match match = Regex.Match(template, @"<(\w+).*?(\s*\{generate-id\(\'(\w+)\'\)\})", RegexOptions.Compiled); match.Success; match = match.NextMatch())
				{
					// getting element name
					string prefix = match.Groups[1].Value.Substring(0, 1);
					// not getting Id - getting element PascalCase casing
					for (Match mc = Regex.Match(match.Groups[1].Value, @"[A-Z]", RegexOptions.Compiled); mc.Success; mc = mc.NextMatch())
					{
						prefix += mc.Value.ToLower();
					}
					string id = string.Empty;
					int n = 100;
					do
					{
						id = string.Format("{0}{1:000}", prefix, n++);
					}
					while (node.SelectSingleNode(string.Format(".//*[@*='{0}' or *='{0}']", id)) != null);
					foreach (XPathFieldValue value in values)
					{
						if (value.Name == match.Groups[3].Value)
						{
							value.NewValue = id;
							value.Modified = true;
							break;
						}
					}

					template = template.Replace(match.Groups[2].Value, id);
				}
				// The expanded template is what gets logged, so replay inserts the same ids and
				// generates no new ones.
				logTemplate = template;
				// This is the previous last child, captured before the append.
				XPathNavigator currentChild = node.SelectSingleNode(_selectLastChild);
				node.AppendChild(template);
				// A __target marker holds a selector relative to the parent, and the marker is
				// removed. If the target has the same name as the previous last child, the marked
				// element is appended into the target and the just-appended wrapper is deleted.
				// Without a marker, the new last child is the node that receives the field values.
				XPathNavigator newtargetProvider = node.SelectSingleNode(_selectTarget);
				if (newtargetProvider == null)
				{
					node = node.SelectSingleNode(_selectLastChild);
				}
				else
				{
					// we have end target - let's compile it
					string targetSelect = newtargetProvider.GetAttribute("__target", string.Empty);
					newtargetProvider.SelectSingleNode("@__target").DeleteSelf();
					if (currentChild != null)
					{
						XPathNavigator prevNode = node.SelectSingleNode(targetSelect, _nm);
						if (prevNode.Name == currentChild.Name)
						{
							// let's move the original node to new target
							prevNode.AppendChild(newtargetProvider);
							newtargetProvider = prevNode.SelectSingleNode(_selectLastChild);
							// delete dummy
							currentChild = node.SelectSingleNode(_selectLastChild);
							if (currentChild != null)
							{
								currentChild.DeleteSelf();
							}
						}
					}
					node = newtargetProvider;
				}
			}

			// Values apply relative to the chosen node, and only string or node-set expressions
			// are used. Missing targets are created by SelectTarget and skipped if still absent.
			// An unchanged value is removed from the caller's list without advancing i, so it is
			// not logged. An empty value deletes an attribute target.
			int affected = 0;
			if (yield == XPathOperationYield.Update || yield == XPathOperationYield.Insert)
			{
				for (int i = 0; i < values.Count;)
				{
					// insert does update too! - add and update
					XPathFieldValue valuePair = values[i];
					XPathExpression compiledFieldExpression = Compile(valuePair.Select);
					compiledFieldExpression.SetContext(_nm);
					if (compiledFieldExpression.ReturnType == XPathResultType.String || compiledFieldExpression.ReturnType == XPathResultType.NodeSet)
					{
						XPathNavigator targetField = SelectTarget(node, compiledFieldExpression);
						if (targetField == null)
						{
							StringBuilder sb = new StringBuilder();
							sb.AppendFormat("Cannot find {0} under {1}", valuePair.Select, select);
							i++;
							continue;
						}
						// being absolutely sure that we do not have a node set object as target
						else
						{
							string targetValue = valuePair.ValueAsString;
							if (targetField.Value != targetValue)
							{
								affected++;
								if (targetField.NodeType == XPathNodeType.Attribute && string.IsNullOrEmpty(targetValue))
								{
									targetField.DeleteSelf();
								}
								else
								{
									targetField.SetValue(targetValue);
								}
								i++;
							}
							else
							{
								// case value being set to the same value - reaset logging as there is no change
								values.RemoveAt(i);
							}
						}
					}
					else
					{
						i++;
					}
				}
				// An insert that set no values still counts as a change, so the insert itself is
				// logged.
				if (affected == 0 && yield == XPathOperationYield.Insert)
				{
					// we actually inserted the values but have not set anything - we should log it actually
					affected++;
				}
			}
			else if (yield == XPathOperationYield.Delete)
			{
				node.DeleteSelf();
				affected++;
			}
			else if (yield == XPathOperationYield.DeleteAll)
			{
				// Re-selects after each delete, so affected ends up equal to the number of matches
				// removed.
				while (node != null)
				{
					node.DeleteSelf();
					affected++;
					node = Navigator.SelectSingleNode(compiledExpression);
				}
			}
			else if (yield == XPathOperationYield.MoveDown)
			{
				// Each move inserts a copy at the new place and then deletes the original. At the
				// edge there is no sibling, so nothing changes and nothing is logged.
				XPathNavigator following = node.SelectSingleNode("following-sibling::*[1]");
				if (following != null)
				{
					following.InsertAfter(node);
					node.DeleteSelf();
					affected++;
				}
			}
			else if (yield == XPathOperationYield.MoveUp)
			{
				XPathNavigator preceding = node.SelectSingleNode("preceding-sibling::*[1]");
				if (preceding != null)
				{
					preceding.InsertBefore(node);
					node.DeleteSelf();
					affected++;
				}
			}
			else if (yield == XPathOperationYield.MakeFirst)
			{
				// preceding-sibling is a reverse axis, so [last()] is the farthest sibling, which
				// is the first one.
				XPathNavigator firstSibling = node.SelectSingleNode("preceding-sibling::*[last()]");
				if (firstSibling != null)
				{
					firstSibling.InsertBefore(node);
					node.DeleteSelf();
					affected++;
				}
			}
			else if (yield == XPathOperationYield.MakeLast)
			{
				XPathNavigator lastSibling = node.SelectSingleNode("following-sibling::*[last()]");
				if (lastSibling != null)
				{
					lastSibling.InsertAfter(node);
					node.DeleteSelf();
					affected++;
				}
			}
			log = (affected > 0);
			return 1;
		}

		private XPathNavigator SelectTarget(XPathNavigator root, XPathExpression select)
		{
			XPathNavigator targetField = root.SelectSingleNode(select);
			if (targetField == null && !Regex.IsMatch(select.Expression, @"(\[|::)", RegexOptions.Compiled))
				//no predicate at all - need to create the entire tree
			{
				XPathNavigator curr = root;
				for (Match elements = Regex.Match(select.Expression, @"((?'Prefix'@|(?'Prefix'\w+):){0,1}(?'ElementName'\w+))", RegexOptions.Compiled); elements.Success; elements = elements.NextMatch())
				{
					string elementName = elements.Groups["ElementName"].Value;
					string prefix = elements.Groups["Prefix"].Value;
					if (prefix == "@")
					{
						curr.CreateAttribute(string.Empty, elementName, string.Empty, "");
					}
					else
					{

						if (prefix.Length == 0)
						{
							if (curr.SelectSingleNode(elementName) == null)
							{
								curr.AppendChild(string.Format("<{0}/>", elementName));
							}
						}
						else
						{
							prefix = prefix.Substring(0, prefix.Length - 1);
							// A prefix bound to the root namespace is appended unprefixed; any
							// other prefix goes through AppendChildElement with its namespace.
							if (_nm.LookupNamespace(prefix) == _rootNamespaceURI)
							{
								if (curr.SelectSingleNode(prefix + ":" + elementName, _nm) == null)
								{
									curr.AppendChild(string.Format("<{0}/>", elementName));
								}
							}
							else
							{
								curr.AppendChildElement(prefix, elementName, _nm.LookupNamespace(prefix), string.Empty);
							}
						}
						XPathNodeIterator items = curr.Select((string.IsNullOrEmpty(prefix) ? string.Empty : prefix + ":") + elementName, _nm);
						if (items.MoveNext())
						{
							curr = items.Current;
						}
					}
				}
				targetField = root.SelectSingleNode(select);
			}
			return targetField;
		}

		/// <summary>
		/// Each edit becomes one entry. Its attributes are "y" (the yield name) and "t" (a UTC
		/// round-trip timestamp). A NodeSet entry holds the raw template. Any other entry holds an
		/// "s" element with selector "p", optional "e", and a "v" element per variable, plus
		/// "d"/"f" fields and a "t" template for inserts. ProcessLog reads these exact names back.
		/// </summary>
		protected void Log(string select, ControllerXPathContext resolver, List<XPathFieldValue> values, XPathOperationYield yield, string instanceTemplate, string selectExisting)
		{
			IsDirty = true;
			// we need to write log entry
			MemoryStream ms = new MemoryStream();
			XmlWriterSettings writerSettings = new XmlWriterSettings();
			writerSettings.ConformanceLevel = ConformanceLevel.Fragment;
			writerSettings.CloseOutput = false;
			XmlWriter writer = XmlWriter.Create(ms, writerSettings);
			writer.WriteStartElement("c");
			writer.WriteAttributeString("y", yield.ToString());
			writer.WriteAttributeString("t", DateTime.UtcNow.ToString("O"));
			if (yield == XPathOperationYield.NodeSet)
			{
				writer.WriteRaw(instanceTemplate);
			}
			else
			{
				writer.WriteStartElement("s");
				writer.WriteAttributeString("p", select);
				if (!string.IsNullOrEmpty(selectExisting))
				{
					writer.WriteAttributeString("e", selectExisting);
				}
				// save all the variables
				foreach (string key in resolver.Variables.Keys)
				{
					ContextVariable cv = resolver.Variables[key];
					// serialize all the variable
					writer.WriteStartElement("v");
					writer.WriteAttributeString("n", cv.Name);
					writer.WriteAttributeString("v", cv.ValueAsString);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();

				// MakeFirst and MakeLast are not excluded here, so they write fields whenever
				// values are present.
				if (values.Count > 0 && yield != XPathOperationYield.Delete && yield != XPathOperationYield.MoveUp && yield != XPathOperationYield.MoveDown && yield != XPathOperationYield.DeleteAll)
				{
					// NOTE: delete operation has no fields to log
					writer.WriteStartElement("d");
					foreach (XPathFieldValue xp in values)
					{
						writer.WriteStartElement("f");
						writer.WriteAttributeString("p", xp.Select);
						writer.WriteAttributeString("v", xp.ValueAsString);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				if (!string.IsNullOrEmpty(instanceTemplate) && yield == XPathOperationYield.Insert)
				{
					writer.WriteStartElement("t");
					writer.WriteRaw(instanceTemplate);
					writer.WriteEndElement();
				}
			}
			writer.WriteEndElement();
			writer.Close();
			ms.Position = 0;
			StreamReader sr = new StreamReader(ms);
			string instructions = sr.ReadToEnd();
			sr.Close();
			// A non-snapshot builder saves its log at once; a snapshot builder waits for Persist,
			// which also writes the cache.
			LogNavigator.AppendChild(instructions);
			if (ProjectBuilder.RequiresSync)
			{
				Transactions.Add(instructions);
			}
			if (!IsSnapshot)
			{
				PersistFiles();
			}
		}

		/// <summary>
		/// Saves the log, and the cache as well when this is a snapshot, only if an edit has been
		/// logged since the last save.
		/// </summary>
		public void PersistFiles()
		{
			if (IsDirty)
			{
				LogDocument.Save(LogHref);
				if (IsSnapshot)
				{
					Document.Save(CacheHref);
				}
				IsDirty = false;
			}
		}

		/// <summary>
		/// Concatenates the pending entries in order and clears them, so each entry is handed out
		/// once.
		/// </summary>
		public string GetRevision()
		{
			StringBuilder sb = new StringBuilder();
			foreach (string item in Transactions)
			{
				sb.Append(item);
			}
			Transactions.Clear();
			return sb.ToString();
		}
		public static bool IsRevised
		{
			get
			{
				lock (_buildersSyncRoot)
				{
					foreach (XmlBuilder b in _builders)
					{
						if (b.Transactions.Count > 0)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		public static void CreateRevision()
		{
			if (IsRevised)
			{
				string syncHref = Path.Combine(ProjectBuilder.ProjectPath, SyncClient.GetLogFileName());
				string syncText;
				if (File.Exists(syncHref))
				{
					syncText = File.ReadAllText(syncHref);
				}
				else
				{
					syncText = "<?xml version=\"1.0\" encoding=\"utf-8\"?><logs><log type=\"Controllers\"></log><log type=\"Application\"></log></logs>";
				}
				XmlBuilder controllers = null;
				XmlBuilder applications = null;
				// Any builder whose log file name does not contain "Controllers" is treated as the
				// application. When there are several, the last one wins.
				foreach (XmlBuilder b in _builders)
				{
					if (Path.GetFileName(b.LogHref).Contains("Controllers"))
					{
						controllers = b;
					}
					else
					{
						applications = b;
					}
				}
				XmlDocument syncDocument = new XmlDocument() { PreserveWhitespace = false };
				syncDocument.LoadXml(syncText);
				XPathNavigator syncNavigator = syncDocument.CreateNavigator();
				if (controllers != null)
				{
					string revision = controllers.GetRevision();
					if (!string.IsNullOrEmpty(revision))
					{
						XPathNavigator n = syncNavigator.SelectSingleNode("/logs/log[@type='Controllers']");
						if (n != null)
						{
							n.AppendChild(revision);
						}
					}
				}
				if (applications != null)
				{
					string revision = applications.GetRevision();
					if (!string.IsNullOrEmpty(revision))
					{
						XPathNavigator n = syncNavigator.SelectSingleNode("/logs/log[@type='Application']");
						if (n != null)
						{
							n.AppendChild(revision);
						}
					}
				}
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.Indent = true;
				settings.Encoding = Encoding.UTF8;
				using (XmlWriter sw = XmlWriter.Create(syncHref, settings))
				{
					syncDocument.Save(sw);
					sw.Flush();
				}
			}
		}

		/// <summary>
		/// Under the registry lock the revision is written first, then every registered builder is
		/// saved. IsRevised takes the same lock again from this thread, which Monitor allows.
		/// </summary>
		public static void Persist(bool allowSync)
		{
			lock (_buildersSyncRoot)
			{
				if (ProjectBuilder.RequiresSync)
				{
					CreateRevision();
				}
				foreach (XmlBuilder b in _builders)
				{
					b.PersistFiles();
				}
			}
		}

		private static List<XmlBuilder> _builders = new List<XmlBuilder>();
		private static object _buildersSyncRoot = new object();

		/// <summary>
		/// Empties the registry but not the Connect cache. Builders that Connect returns from its
		/// cache afterwards are not registered again, so Persist no longer saves them.
		/// </summary>
		public static void Clear()
		{
			lock (_buildersSyncRoot)
			{
				_builders.Clear();
			}
		}

		private XPathExpression _selectLastChild;
		private XPathExpression _selectTarget;
		private bool _isSnapshot;
		/// <summary>
		/// Set only when the root has no prefix; SelectTarget compares prefixes against it.
		/// </summary>
		private string _rootNamespaceURI;
		private SortedDictionary<string, DataTable> _tables;
		private string _cacheHref;
	}
}
