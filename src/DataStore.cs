/*
 * Keeps one SQLite database file as the store for download history, saved file bodies, a
 * prioritised incoming queue keyed by URL and sender, sender-to-group links, string preferences,
 * web credentials and a list of temp paths. The constructor creates the schema when the file is
 * missing; otherwise it first deletes temp paths recorded by earlier runs. In both cases it then
 * opens a fresh temp vault and loads every stored credential into the shared ZimConfig credential
 * cache. Each public database call locks the single connection object. History edits raise
 * HistoryChanged, and preference writes raise PrefChanged. Retrieved blobs are written under the
 * vault, which is itself a recorded temp path, so the next start removes them.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Finisar.SQLite;
using Microsoft.Win32;

namespace Zim
{
	public class DataStore
	{
		/// <summary>
		/// Chunk length for the GetBytes loop in RetrieveFile: 262,154 bytes.
		/// </summary>
		private const int BINARY_BUF_SIZE = 1024 * 256 + 10;

		/// <summary>
		/// Maps a preference key to its string value, filled only by reads that found a row and by
		/// SetPref calls on this instance.
		/// </summary>
		private Hashtable prefsCache = new Hashtable();

		public event EventHandler HistoryChanged;
		public event EventHandler PrefChanged;

		/// <summary>
		/// The only connection, also used as the lock object, so that every statement runs one at a
		/// time across threads.
		/// </summary>
		private SQLiteConnection conn;
		/// <summary>
		/// Directory made by GetManagedTempFile(""), so it is listed in tempfiles; RetrieveFile
		/// writes into per-row subfolders of it.
		/// </summary>
		private string tempVault;

		/// <summary>
		/// Ends with a space so that GetQueue and SearchQueue can append a JOIN or WHERE clause
		/// directly.
		/// </summary>
		private const string QUEUE_SQL_SELECT = "SELECT q.jid, q.url, q.notified_at, q.priority FROM incoming_queue q ";

		public DataStore(string dbPath)
		{
			string cs = "Data Source=" + dbPath + ";UTF8Encoding=True;Version=3";

			SQLiteCommand com = null;

			if (!System.IO.File.Exists(dbPath))
			{
				conn = new SQLiteConnection(cs + ";New=True");
				conn.Open();

				com = conn.CreateCommand();
				com.CommandText = "CREATE TABLE downloads (id INTEGER PRIMARY KEY, sender VARCHAR, url VARCHAR, sent_at INTEGER, file_name VARCHAR, downloaded_at INTEGER, type VARCHAR, size INTEGER, action VARCHAR)";
				com.ExecuteNonQuery();

				com.CommandText = "CREATE TABLE files (download_id INTEGER PRIMARY KEY, body VARCHAR)";
				com.ExecuteNonQuery();

				com.CommandText = "CREATE TABLE prefs (key VARCHAR PRIMARY KEY, value VARCHAR)";
				com.ExecuteNonQuery();

				com.CommandText = "CREATE TABLE tempfiles (id INTEGER PRIMARY KEY, path VARCHAR)";
				com.ExecuteNonQuery();

				com.CommandText = "CREATE TABLE web_credentials(uri VARCHAR, type VARCHAR, user VARCHAR, password VARCHAR, PRIMARY KEY(uri, type))";
				com.ExecuteNonQuery();

				com.CommandText = "CREATE TABLE incoming_queue(url VARCHAR, jid VARCHAR, notified_at INTEGER, priority INTEGER DEFAULT 0, PRIMARY KEY(url, jid))";
				com.ExecuteNonQuery();

				com.CommandText = "CREATE INDEX queue_jid ON incoming_queue (jid)";
				com.ExecuteNonQuery();

				com.CommandText = "CREATE TABLE jids_groups(jid VARCHAR, [group] VARCHAR, PRIMARY KEY(jid, [group]))";
				com.ExecuteNonQuery();

				// A new database has no recorded temp paths yet, so a vault can be made right
				// away.
				tempVault = GetManagedTempFile("");
			}
			else
			{
				conn = new SQLiteConnection(cs);
				conn.Open();

				// Cleanup has to come before the new vault is made, or the vault just recorded
				// would be deleted along with the old paths.
				DeleteManagedTempFiles();
				tempVault = GetManagedTempFile("");
			}

			// Only the new-file branch has a command object by this point.
			if (com == null) com = conn.CreateCommand();

			com.CommandText = "SELECT uri, type, user, password  FROM web_credentials";
			IDataReader r = com.ExecuteReader();
			// Stored rows are added to the in-memory cache that SaveCredential also updates, so
			// persisted logins are ready before any request.
			CredentialCache creds = ZimConfig.Instance.WebCredentials;
			while (r.Read())
			{
				creds.Add(
					new Uri(r.GetString(0)),
					r.GetString(1),
					new NetworkCredential(r.GetString(2), r.GetString(3)));
			}
			r.Close();
		}

		public void EnqueueDownload(string url, string jid)
		{
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					// Only the part before the first slash is stored, so "a@b/c" is queued as
					// "a@b". INSERT OR IGNORE on the (url, jid) key leaves an existing entry's
					// notified_at and priority untouched.
					jid = jid.Split("/".ToCharArray())[0];
					com.CommandText = "INSERT OR IGNORE INTO incoming_queue (url, jid, notified_at) VALUES (@url, @jid, @notified_at)";
					com.Parameters.Add("@url", url);
					com.Parameters.Add("@jid", jid);
					com.Parameters.Add("@notified_at", DbType.Int64).Value = DateTime.Now.Ticks;
					com.ExecuteNonQuery();
				}
			}
		}

		public void DequeueDownload(string url, string jid)
		{
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					// The jid is matched exactly, without slash stripping, so callers must pass
					// the stored form.
					com.CommandText = "DELETE FROM incoming_queue WHERE url = @url AND jid = @jid";
					com.Parameters.Add("@url", url);
					com.Parameters.Add("@jid", jid);
					com.ExecuteNonQuery();
				}
			}
		}

		public void SaveGroups(string jid, string[] groups)
		{
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					// Replaces the sender's whole group set: old links are deleted, then one row
					// is inserted for each name, with duplicate names ignored by the key. An empty
					// array leaves the sender in no group.
					com.CommandText = "DELETE FROM jids_groups WHERE jid = @jid";
					com.Parameters.Add("@jid", jid);
					com.ExecuteNonQuery();
					com.Parameters.Clear();

					com.CommandText = "INSERT OR IGNORE INTO jids_groups (jid, [group]) VALUES (@jid, @group)";
					com.Parameters.Add("@jid", jid);
					// One parameter object is reused and only its value changes on each pass of
					// the loop.
					SQLiteParameter p = com.Parameters.Add("@group", DbType.String);
					foreach (string group in groups)
					{
						p.Value = group;
						com.ExecuteNonQuery();
					}
				}
			}
		}

		public string[] GetAllGroups()
		{
			ArrayList all = new ArrayList();
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					com.CommandText = "SELECT DISTINCT [group] FROM jids_groups ORDER BY 1";
					using (IDataReader r = com.ExecuteReader())
					{
						while (r.Read()) all.Add(r.GetString(0));
					}
				}
			}
			return (string[])all.ToArray(typeof(string));
		}

		public string[] GetQueueGroups()
		{
			ArrayList all = new ArrayList();
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					// Returns only groups that have at least one member with a queued entry.
					com.CommandText = "SELECT DISTINCT [group] FROM jids_groups g JOIN incoming_queue q ON g.jid = q.jid ORDER BY notified_at";
					using (IDataReader r = com.ExecuteReader())
					{
						while (r.Read()) all.Add(r.GetString(0));
					}
				}
			}
			return (string[])all.ToArray(typeof(string));
		}

		public Hashtable[] GetQueue(string group)
		{
			ArrayList all = new ArrayList();
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					// A null group selects entries whose sender has no jids_groups row. Otherwise
					// only that group's members are selected, so a sender in two groups shows up
					// under both. Higher priority comes first, and older notifications come first
					// within a priority.
					string sql = QUEUE_SQL_SELECT +
						(group == null
							? "LEFT JOIN jids_groups g ON q.jid = g.jid WHERE g.[group] IS NULL"
							: "JOIN jids_groups g ON q.jid = g.jid WHERE g.[group] = @group") +
						" ORDER BY priority DESC, notified_at";
					com.CommandText = sql;
					if (group != null) com.Parameters.Add("@group", group);
					using (IDataReader r = com.ExecuteReader())
					{
						while (r.Read()) all.Add(recordToHashtable(r));
					}
				}
			}
			return (Hashtable[])all.ToArray(typeof(Hashtable));
		}

		public Hashtable[] SearchQueue(string match)
		{
			ArrayList all = new ArrayList();
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					// The match text is passed to LIKE unchanged, so the caller supplies any %
					// wildcards. Newer entries come first here, the reverse of GetQueue.
					string sql = QUEUE_SQL_SELECT +
					             "WHERE jid LIKE @match OR url LIKE @match ORDER BY priority DESC, notified_at DESC";
					com.CommandText = sql;
					com.Parameters.Add("@match", match);
					using (IDataReader r = com.ExecuteReader())
					{
						while (r.Read()) all.Add(recordToHashtable(r));
					}
				}
			}
			return (Hashtable[])all.ToArray(typeof(Hashtable));
		}

		/// <summary>
		/// Moves current between its new neighbours. The hashtables need the priority, notified_at,
		/// url and jid keys that queue rows produce. Example: A(priority 2, T1), B(2, T5) and
		/// current(0), with higher = B and lower = null: A and B rise to 3, current is set to 2,
		/// and normalising subtracts the minimum 2, giving A=1, B=1, current=0.
		/// </summary>
		public void ChangeQueuePriority(Hashtable current, Hashtable higher, Hashtable lower)
		{
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					object newPriority = null;

					// Move up the priority of any jobs that:
					//  a) have the same priority as the higher, or a higher priority
					//  b) aren't newer than the higher (we don't want to promote recent ones just because they've been upped in priority), and
					//  c) aren't the current job
					if (higher != null)
					{
						com.CommandText = "UPDATE incoming_queue " +
						                  "SET priority = priority + 1 " +
						                  "WHERE priority >= @priority AND " +
						                  "notified_at <= @notified_at AND " +
						                  "(url <> @url OR jid <> @jid)";
						com.Parameters.Add("@priority", newPriority = higher["priority"]);
						com.Parameters.Add("@notified_at", higher["notified_at"]);
						com.Parameters.Add("@url", current["url"]);
						com.Parameters.Add("@jid", current["jid"]);
						com.ExecuteNonQuery();
						com.Parameters.Clear();
					}

					if (lower != null)
					{
						com.CommandText = "UPDATE incoming_queue " +
						                  "SET priority = priority - 1 " +
						                  "WHERE priority <= @priority AND " +
						                  "notified_at >= @notified_at AND " +
						                  "(url <> @url OR jid <> @jid)";
						// When both neighbours are given, this second assignment wins, so current
						// takes the lower neighbour's priority.
						com.Parameters.Add("@priority", newPriority = lower["priority"]);
						com.Parameters.Add("@notified_at", lower["notified_at"]);
						com.Parameters.Add("@url", current["url"]);
						com.Parameters.Add("@jid", current["jid"]);
						com.ExecuteNonQuery();
						com.Parameters.Clear();
					}

					// With no neighbours, nothing runs and priorities stay as they were.
					if (newPriority != null)
					{
						com.CommandText = "UPDATE incoming_queue SET priority = @priority WHERE url = @url AND jid = @jid";
						com.Parameters.Add("@priority", newPriority);
						com.Parameters.Add("@url", current["url"]);
						com.Parameters.Add("@jid", current["jid"]);
						com.ExecuteNonQuery();

						// normalize them starting from 0
						com.CommandText = "UPDATE incoming_queue SET priority = priority - (SELECT MIN(priority) FROM incoming_queue);";
						com.ExecuteNonQuery();
					}
				}
			}
		}

		public void SaveCredential(Uri uri, string type, NetworkCredential c, bool persist)
		{
			CredentialCache currentCache = ZimConfig.Instance.WebCredentials;
			try
			{
				// Removing first lets the Add below replace an entry. CredentialCache.Add throws
				// on a duplicate (uri, type) pair, and failures in either step are ignored.
				currentCache.Remove(uri, type);
			}
			catch
			{
			}
			try
			{
				currentCache.Add(uri, type, c);
			}
			catch
			{
			}
			// Without persist, the credential lives only in the cache for this run.
			if (!persist) return;
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					// REPLACE on the (uri, type) key overwrites an earlier saved login for the
					// same scheme.
					com.CommandText = "REPLACE INTO web_credentials (uri, type, user, password) VALUES (@uri, @type, @user, @password)";
					com.Parameters.Add("@uri", uri.ToString());
					com.Parameters.Add("@type", type);
					com.Parameters.Add("@user", c.UserName);
					com.Parameters.Add("@password", c.Password);
					com.ExecuteNonQuery();
				}
			}
		}

		public void SaveCredentials(Uri uri, string user, string password, bool persist)
		{
			NetworkCredential c = new NetworkCredential(user, password);
			// The same login is registered for both Basic and Digest, so whichever scheme the
			// server asks for finds it.
			SaveCredential(uri, "Basic", c, persist);
			SaveCredential(uri, "Digest", c, persist);
		}

		public void PersistCredentials(Uri uri, string user, string password)
		{
			SaveCredentials(uri, user, password, true);
		}

		public int GetIntPref(string key)
		{
			return GetIntPref(key, 0);
		}

		/// <summary>
		/// A missing key or text that does not convert both give defValue: "42" gives 42, and "abc"
		/// gives defValue.
		/// </summary>
		public int GetIntPref(string key, int defValue)
		{
			string prefStr = GetPref(key);
			if (prefStr == null) return defValue;
			try
			{
				return Convert.ToInt32(prefStr);
			}
			catch
			{
				return defValue;
			}
		}

		public string GetPref(string key)
		{
			return GetPref(key, null);
		}

		public string GetPref(string key, string defValue)
		{
			// Cached values are returned without a query. A key with no row is not cached, so each
			// later lookup queries again.
			if (prefsCache.ContainsKey(key))
			{
				return (string) prefsCache[key];
			}
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					com.CommandText = "SELECT value FROM prefs WHERE key = @key";
					com.Parameters.Add("@key", key);
					try
					{
						string val = (string) com.ExecuteScalar();
						// A missing row gives defValue, as does any query failure caught below.
						if (val == null) return defValue;
						prefsCache[key] = val;
						return val;
					}
					catch
					{
						return defValue;
					}
				}
			}
		}

		public string SetPref(string key, object val)
		{
			string v = (val == null ? null : val.ToString());
			// String comparison by value, so setting the same text again skips the write and the
			// event.
			if ((string) prefsCache[key] != v)
			{
				prefsCache[key] = v;
				lock (conn)
				{
					using (SQLiteCommand com = conn.CreateCommand())
					{
						com.CommandText = "REPLACE INTO prefs (key, value) VALUES (@key, @val)";
						com.Parameters.Add("@key", key);
						com.Parameters.Add("@val", v);
						com.ExecuteNonQuery();
					}
				}
				if (PrefChanged != null)
					PrefChanged(this, EventArgs.Empty);
			}
			return v;
		}

		/// <summary>
		/// The caller must hold the lock. The filter is wrapped in %, so "foo" matches any url or
		/// sender that contains foo.
		/// </summary>
		private IDbCommand buildHistoryCommand(string fields, string filter)
		{
			SQLiteCommand com = conn.CreateCommand();
			com.CommandText = "SELECT " + fields + " FROM downloads";
			if (filter != null)
			{
				com.CommandText += " WHERE url LIKE @filter OR sender LIKE @filter";
				com.Parameters.Add("@filter", "%" + filter + "%");
			}
			return com;
		}

		public long GetHistoryCount(string filter)
		{
			lock (conn)
			{
				using (IDbCommand com = buildHistoryCommand("COUNT(*)", filter))
				{
					return Convert.ToInt64(com.ExecuteScalar());
				}
			}
		}

		public IDataReader GetHistoryReader(long offset, int limit, string order, string filter)
		{
			lock (conn)
			{
				using (IDbCommand com = buildHistoryCommand("action, sender, url, downloaded_at, size, type, file_name, sent_at, id", filter))
				{
					// Only letters, digits, underscores, whitespace and commas are allowed into
					// ORDER BY. "size DESC, sender" passes, while text with quotes or parentheses
					// falls back to newest first.
					if (order == null || !Regex.IsMatch(order, @"^[\w\s,]+$"))
						order = "downloaded_at DESC";
					com.CommandText += " ORDER BY " + order;
					// Limit and offset are added only when positive, so 0 means no clause.
					if (limit > 0)
					{
						com.CommandText += " LIMIT " + limit;
					}
					if (offset > 0)
					{
						com.CommandText += " OFFSET " + offset;
					}
					// Column order is fixed by the field list above, and the reader is returned
					// still open for the caller to read and close.
					return com.ExecuteReader();
				}
			}
		}

		public long LogDownload(string action, string sender, string url, string file, string type, long size)
		{
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					// sent_at is not set here and stays NULL. downloaded_at holds local DateTime
					// ticks.
					com.CommandText = "INSERT INTO downloads(action, sender, url, downloaded_at, file_name, type, size) " +
					                  "VALUES(@action, @sender, @url, @downloaded_at, @file_name, @type, @size)";
					com.Parameters.Add("@action", action);
					com.Parameters.Add("@sender", sender);
					com.Parameters.Add("@url", url);
					com.Parameters.Add("@downloaded_at", DbType.Int64).Value = DateTime.Now.Ticks;
					com.Parameters.Add("@file_name", Path.GetFileName(file));
					com.Parameters.Add("@type", type);
					com.Parameters.Add("@size", DbType.Int64).Value = size;
					com.ExecuteNonQuery();
					// Handlers run while the lock is held. The same thread may re-enter DataStore,
					// because Monitor locks are reentrant.
					if (HistoryChanged != null)
						HistoryChanged(this, EventArgs.Empty);
					using (SQLiteCommand rowIDCom = conn.CreateCommand())
					{
						// Read inside the same lock, so no other insert through this class can
						// move the last rowid before it is read.
						rowIDCom.CommandText = "SELECT last_insert_rowid()";
						return Convert.ToInt64(rowIDCom.ExecuteScalar());
					}
				}
			}
		}

		public Hashtable GetDownloadInfo(long rowid)
		{
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					com.CommandText = "SELECT action, sender, url, downloaded_at, file_name, type, size FROM downloads WHERE id = @id";
					com.Parameters.Add("@id", DbType.Int64).Value = rowid;
					using (IDataReader r = com.ExecuteReader())
					{
						if (r.Read())
						{
							return recordToHashtable(r);
						}
					}
				}
				// Returns null when no row has that id.
				return null;
			}
		}

		private Hashtable recordToHashtable(IDataReader r)
		{
			Hashtable map = new Hashtable();
			int cols = r.FieldCount;
			// Columns are walked from last to first, and each value is keyed by the column name
			// the reader reports.
			while (cols-- > 0)
			{
				map[r.GetName(cols)] = r[cols];
			}
			return map;
		}

		public void UpdateDownload(long rowid, string action)
		{
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					// A row already marked Saved keeps that action, so a stored body's status is
					// never overwritten by later updates.
					com.CommandText = "UPDATE downloads SET action = @action WHERE id = @id and action != 'Saved'";
					com.Parameters.Add("@action", action);
					com.Parameters.Add("@id", DbType.Int64).Value = rowid;
					com.ExecuteNonQuery();
				}
			}
			// Raised even when no row matched.
			if (HistoryChanged != null)
				HistoryChanged(this, EventArgs.Empty);
		}

		public void SaveFile(long rowid, string file)
		{
			// The whole file is loaded into memory before the lock is taken.
			FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
			byte[] bytes = new byte[fs.Length];
			fs.Read(bytes, 0, (int) fs.Length);
			fs.Close();
			lock (conn)
			{
				// The blob write and the status change commit together, so a row is never marked
				// Saved without its body. REPLACE on download_id overwrites an earlier body.
				using (SQLiteTransaction t = conn.BeginTransaction())
				{
					using (SQLiteCommand com = conn.CreateCommand())
					{
						com.CommandText = "REPLACE INTO files (download_id, body) VALUES(@id, @blob)";
						com.Parameters.Add("@id", DbType.Int64).Value = rowid;
						SQLiteParameter p = com.Parameters.Add("@blob", DbType.Binary);
						p.Value = bytes;
						com.ExecuteNonQuery();
					}
					using (SQLiteCommand com = conn.CreateCommand())
					{
						com.CommandText = "UPDATE downloads SET action = 'Saved', file_name = @file_name WHERE id = @id";
						com.Parameters.Add("@id", DbType.Int64).Value = rowid;
						com.Parameters.Add("@file_name", Path.GetFileName(file));
						com.ExecuteNonQuery();
					}
					t.Commit();
				}
			}
			if (HistoryChanged != null)
				HistoryChanged(this, EventArgs.Empty);
		}

		public void RemoveDownload(long rowid)
		{
			lock (conn)
			{
				// Removes the body and then the history row in one transaction, so neither is left
				// behind alone.
				using (SQLiteTransaction t = conn.BeginTransaction())
				{
					using (SQLiteCommand com = conn.CreateCommand())
					{
						com.CommandText = "DELETE FROM files WHERE download_id = @id";
						com.Parameters.Add("@id", DbType.Int64).Value = rowid;
						com.ExecuteNonQuery();
					}
					using (SQLiteCommand com = conn.CreateCommand())
					{
						com.CommandText = "DELETE FROM downloads WHERE id = @id";
						com.Parameters.Add("@id", DbType.Int64).Value = rowid;
						com.ExecuteNonQuery();
					}
					t.Commit();
				}
			}
			if (HistoryChanged != null)
				HistoryChanged(this, EventArgs.Empty);
		}

		public string RetrieveFile(long rowid)
		{
			string path = null;
			long bytesRead = 0;
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					com.CommandText = "SELECT d.file_name, f.body FROM downloads d JOIN files f ON id = download_id WHERE id = @id";
					com.Parameters.Add("@id", DbType.Int64).Value = rowid;
					using (IDataReader r = com.ExecuteReader())
					{
						if (r.Read())
						{
							try
							{
								// Each row gets its own subfolder, vault/rowid/name, so two
								// downloads with the same file name do not collide.
								// FileMode.Create overwrites an earlier copy.
								string tempDir = Path.Combine(tempVault, rowid.ToString());
								if (!Directory.Exists(tempDir))
								{
									Directory.CreateDirectory(tempDir);
								}
								path = Path.Combine(tempDir, Path.GetFileName(Convert.ToString(r[0])));
								using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
								{
									using (BinaryWriter w = new BinaryWriter(fs))
									{
										int size = BINARY_BUF_SIZE;
										byte[] buf = new byte[size];

										// Read in chunks
										long fieldOffset = 0;
										long bytesWritten = r.GetBytes(1, fieldOffset, buf, 0, size);
										// A full chunk means more data may follow. For a
										// 600,000-byte body, two full chunks give 524,308 bytes,
										// and the last read returns 75,692. A body that is an
										// exact multiple of the chunk ends with a read of 0, so
										// nothing more is written.
										while (bytesWritten == size)
										{
											w.Write(buf);
											w.Flush();
											bytesRead += bytesWritten;

											// Reposition the field offset
											fieldOffset += size;
											// Read the next chunk
											bytesWritten = r.GetBytes(1, fieldOffset, buf, 0, size);
										}

										bytesRead += bytesWritten;
										w.Write(buf, 0, (int) bytesWritten);
										w.Flush();
									}
								}
							}
							catch (Exception ex)
							{
								Console.WriteLine(ex);
								// On failure nothing is returned, even if part of the file was
								// written.
								path = null;
							}
						}
					}
				}
			}
			// Null when the row or its body is missing, when an error occurred, or when the body
			// was empty.
			return (bytesRead > 0 && path != null && File.Exists(path) ? path : null);
		}

		/// <summary>
		/// Path.GetTempFileName creates an empty file. A null argument keeps that file and returns
		/// it. "" turns it into a directory of the same name and returns that path. Any other value
		/// also makes the directory and returns a path inside it, named after the reference's file
		/// name, without creating that file.
		/// </summary>
		public string GetManagedTempFile(string referenceFile)
		{
			string path = Path.GetTempFileName();
			string managedFullPath = null;
			if (referenceFile != null)
			{
				File.Delete(path); // getTempFileName would have created this; we need it to not exist
				Directory.CreateDirectory(path);
				if (referenceFile.Length > 0)
				{
					managedFullPath = Path.Combine(path, Path.GetFileName(referenceFile));
				}
			}
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					com.CommandText = "INSERT INTO tempfiles (path) VALUES(@path)";
					// The recorded path is the file or the directory, so cleanup removes
					// everything under it.
					com.Parameters.Add("@path", path);
					com.ExecuteNonQuery();
				}
			}
			return (managedFullPath == null ? path : managedFullPath);
		}

		public void DeleteManagedTempFiles()
		{
			lock (conn)
			{
				using (SQLiteCommand com = conn.CreateCommand())
				{
					com.CommandText = "SELECT path, id FROM tempfiles";
					using (IDataReader r = com.ExecuteReader())
					{
						while (r.Read())
						{
							string path = r[0].ToString();
							try
							{
								// Directories are deleted recursively. A path that no longer
								// exists is just unlisted.
								if (Directory.Exists(path))
								{
									Directory.Delete(path, true);
								}
								else if (File.Exists(path))
								{
									File.Delete(path);
								}
								// The row is deleted only when no exception occurred, so paths
								// that could not be removed are tried again on the next start.
								// This runs a second command while the reader is still open on the
								// same connection.
								using (SQLiteCommand com2 = conn.CreateCommand())
								{
									com2.CommandText = "DELETE FROM tempfiles WHERE id = @id";
									com2.Parameters.Add("@id", DbType.Int64).Value = r[1];
									com2.ExecuteNonQuery();
								}
							}
							catch
							{
							}
						}
					}
				}
			}
		}

		public static string GetSizeKBs(object o)
		{
			try
			{
				// The trailing comma in the format divides by 1,000, so 2,500,000 becomes "2,500
				// KB". A null object gives "0 KB", and negative or non-numeric input gives "???
				// KB".
				return Convert.ToUInt64(o).ToString("#,##0,") + " KB";
			}
			catch
			{
				return "??? KB";
			}
		}

		public static string GetFileType(string fileName, string contentType)
		{
			string t = contentType;
			string ext = Path.GetExtension(fileName);

			// With no extension in the name, one is made from the content type: "application/pdf;
			// charset=x" loses its parameters and then everything up to the last non-word
			// character, giving ".pdf".
			if (ext.Length == 0)
			{
				ext = Regex.Replace(Regex.Replace(contentType, ";.*", ""), @".*\W", "");
				if (ext.Length > 0) ext = "." + ext;
			}

			RegistryKey rk = null;
			if (ext.Length > 0)
			{
				rk = Registry.ClassesRoot.OpenSubKey(ext);
			}

			if (rk != null)
			{
				// The extension key's default value names a class key, whose own default value is
				// returned when that key exists. Otherwise the class name is returned. With no
				// extension key at all, contentType is returned unchanged.
				t = Convert.ToString(rk.GetValue("", contentType));
				rk = Registry.ClassesRoot.OpenSubKey(t);
				if (rk != null)
				{
					t = Convert.ToString(rk.GetValue("", t));
				}
			}

			return t;
		}
	}
}
